/*
 * Keeps a runtime copy of the special order catalog and tracks which prestige pools are open,
 * which order defs have ended and on which day each customer last got an order. Setup goes through
 * SetCustomers, SetSlotTiers and SetDefs, which filter and clone their input, then SetOpenPools
 * and RememberStartingOpenPools. Offers are chosen by CollectEligible, which filters defs through
 * IsEligible, followed by PickWeighted. NotifySucceeded and NotifyFailed record an order's end
 * and, for chain defs, enable the next step and open its pool. Chain Enabled flags are recomputed
 * from the completed set after defs load, after a chain reset and after an autosave restore.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RAID.Ralvelia
{
	/// <summary>
	/// Trackable catalog state: prestige pools (1..N), optional chain follow-ups, optional autosave restore.
	/// </summary>
	public sealed class SpecialOrderCatalogState
	{
		/// <summary>
		/// These defs' Enabled flags are rewritten here by chain logic.
		/// </summary>
		private readonly List<SpecialOrderDef> _defs = new List<SpecialOrderDef>();
		private readonly List<SpecialOrderCustomerDef> _customers = new List<SpecialOrderCustomerDef>();
		private readonly List<SpecialOrderSlotTier> _slotTiers = new List<SpecialOrderSlotTier>();
		private readonly HashSet<int> _openPools = new HashSet<int>();
		/// <summary>
		/// The pools open at session start, used by ResetOpenPoolsToStarting.
		/// </summary>
		private readonly HashSet<int> _startingOpenPools = new HashSet<int>();
		/// <summary>
		/// Holds defs that ended by success or by failure. A completed def is never eligible again
		/// until ResetChainToStart removes it (chain defs only) or Clear runs.
		/// </summary>
		private readonly HashSet<string> _completedDefIds = new HashSet<string>();
		/// <summary>
		/// Keys are compared ignoring case, to match FindCustomer's case-insensitive id lookup.
		/// </summary>
		private readonly Dictionary<string, int> _lastSpawnDayByCustomer =
			new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// When true (default): opening a new pool after Success/Fail closes all other pools.
		/// </summary>
		public bool ExclusivePoolSwitchOnChainAdvance { get; set; } = true;

		public IReadOnlyList<SpecialOrderDef> Defs => _defs;
		public IReadOnlyList<SpecialOrderCustomerDef> Customers => _customers;
		public IReadOnlyCollection<int> OpenPools => _openPools;
		public IReadOnlyCollection<int> StartingOpenPools => _startingOpenPools;
		public IReadOnlyCollection<string> CompletedDefIds => _completedDefIds;
		public IReadOnlyDictionary<string, int> LastSpawnDayByCustomer => _lastSpawnDayByCustomer;

		public void Clear()
		{
			_defs.Clear();
			_customers.Clear();
			_slotTiers.Clear();
			_openPools.Clear();
			_startingOpenPools.Clear();
			_completedDefIds.Clear();
			_lastSpawnDayByCustomer.Clear();
		}

		/// <summary>
		/// Null entries and entries with a blank Id are skipped. Cloning applies the weight and
		/// cooldown clamps.
		/// </summary>
		public void SetCustomers(IEnumerable<SpecialOrderCustomerDef> customers)
		{
			_customers.Clear();
			if (customers == null)
				return;

			foreach (var c in customers)
			{
				if (c != null && !string.IsNullOrWhiteSpace(c.Id))
					_customers.Add(c.Clone());
			}
		}

		/// <summary>
		/// Tiers are copied with RequiredPrestige at least 0 and SlotCount at least 1, then sorted
		/// ascending. ResolveSlotCount relies on that order so the highest tier reached wins.
		/// </summary>
		public void SetSlotTiers(IEnumerable<SpecialOrderSlotTier> tiers)
		{
			_slotTiers.Clear();
			if (tiers == null)
				return;

			foreach (var t in tiers)
			{
				if (t == null)
					continue;
				_slotTiers.Add(new SpecialOrderSlotTier
				{
					RequiredPrestige = Math.Max(0, t.RequiredPrestige),
					SlotCount = Math.Max(1, t.SlotCount)
				});
			}

			_slotTiers.Sort((a, b) => a.RequiredPrestige.CompareTo(b.RequiredPrestige));
		}

		/// <summary>
		/// Defs that are null or have a blank Id are dropped. Chain Enabled flags are then
		/// recomputed against the current completed set.
		/// </summary>
		public void SetDefs(IEnumerable<SpecialOrderDef> defs)
		{
			_defs.Clear();
			if (defs == null)
				return;

			foreach (var d in defs)
			{
				if (d != null && !string.IsNullOrWhiteSpace(d.Id))
					_defs.Add(d.Clone());
			}

			NormalizeChainDefaults();
		}

		/// <summary>
		/// A null argument leaves no pool open. Any other input that yields no pool of 1 or more,
		/// including an empty one or [0, -2], opens pool 1.
		/// </summary>
		public void SetOpenPools(IEnumerable<int> pools)
		{
			_openPools.Clear();
			if (pools == null)
				return;

			foreach (var p in pools)
			{
				if (p >= 1)
					_openPools.Add(p);
			}

			if (_openPools.Count == 0)
				_openPools.Add(1);
		}

		/// <summary>Snapshot of the currently open pools.</summary>
		public void RememberStartingOpenPools()
		{
			_startingOpenPools.Clear();
			foreach (var p in _openPools)
				_startingOpenPools.Add(p);
			if (_startingOpenPools.Count == 0)
				_startingOpenPools.Add(1);
		}

		/// <summary>Closes pools that opened during the session. Returns true if the set changed.</summary>
		public bool ResetOpenPoolsToStarting()
		{
			// The copy is taken before SetOpenPools clears the live set, so a change can still be
			// detected.
			var before = new HashSet<int>(_openPools);
			// If no snapshot was ever taken, this falls back to pool 1.
			SetOpenPools(_startingOpenPools.Count > 0 ? _startingOpenPools : new[] { 1 });
			if (before.SetEquals(_openPools))
				return false;

			Debug.Log($"[SpecialOrders] Пулы откатены к старту: [{FormatPools(_openPools)}].");
			return true;
		}

		/// <summary>
		/// Returns true only when the pool was newly added. Pool numbers below 1 are refused.
		/// </summary>
		public bool UnlockPool(int pool)
		{
			if (pool < 1)
				return false;
			return _openPools.Add(pool);
		}

		/// <summary>
		/// Close all pools and leave only <paramref name="pool"/> open.
		/// Returns true when the open set actually changed.
		/// </summary>
		public bool SwitchToPool(int pool)
		{
			// Values below 1 are raised to 1, so SwitchToPool(0) leaves only pool 1 open.
			pool = Math.Max(1, pool);
			if (_openPools.Count == 1 && _openPools.Contains(pool))
				return false;

			SetOpenPools(new[] { pool });
			return true;
		}

		public bool IsPoolOpen(int pool) => _openPools.Contains(pool);
		public bool IsCompleted(string defId) => !string.IsNullOrEmpty(defId) && _completedDefIds.Contains(defId);

		/// <summary>
		/// Matches Id exactly, case-sensitively, unlike the customer lookups. The first match wins.
		/// </summary>
		public SpecialOrderDef Find(string defId)
		{
			if (string.IsNullOrEmpty(defId))
				return null;
			for (int i = 0; i < _defs.Count; i++)
			{
				if (_defs[i] != null && _defs[i].Id == defId)
					return _defs[i];
			}

			return null;
		}

		public SpecialOrderCustomerDef FindCustomer(string customerId)
		{
			if (string.IsNullOrWhiteSpace(customerId))
				return null;
			for (int i = 0; i < _customers.Count; i++)
			{
				var c = _customers[i];
				if (c != null && string.Equals(c.Id, customerId, StringComparison.OrdinalIgnoreCase))
					return c;
			}

			return null;
		}

		public SpecialOrderCustomerDef FindCustomerByName(string displayName)
		{
			if (string.IsNullOrWhiteSpace(displayName))
				return null;
			for (int i = 0; i < _customers.Count; i++)
			{
				var c = _customers[i];
				if (c != null && string.Equals(c.DisplayName, displayName, StringComparison.OrdinalIgnoreCase))
					return c;
			}

			return null;
		}

		/// <summary>
		/// A null customer counts as unlocked. A negative RequiredPrestige acts as 0.
		/// </summary>
		public bool IsCustomerUnlocked(SpecialOrderCustomerDef customer, int prestigePoints)
		{
			if (customer == null)
				return true;
			return prestigePoints >= Math.Max(0, customer.RequiredPrestige);
		}

		/// <summary>
		/// Starts from the fallback (at least 1) and walks the sorted tiers, overwriting with each
		/// tier reached. With tiers 0→2, 25→3 and 60→4, prestige 30 gives 3. If prestige is below
		/// every tier, the fallback is kept.
		/// </summary>
		public int ResolveSlotCount(int prestigePoints, int fallbackSlots)
		{
			var slots = Math.Max(1, fallbackSlots);
			if (_slotTiers.Count == 0)
				return slots;

			for (int i = 0; i < _slotTiers.Count; i++)
			{
				var tier = _slotTiers[i];
				if (tier != null && prestigePoints >= tier.RequiredPrestige)
					slots = Math.Max(1, tier.SlotCount);
			}

			return slots;
		}

		public void MarkCustomerSpawned(string customerId, int dayNumber)
		{
			if (string.IsNullOrWhiteSpace(customerId))
				return;
			// The day is stored as at least 1, which satisfies the day-1-or-more check in
			// CanRestoreRuntimeState.
			_lastSpawnDayByCustomer[customerId] = Math.Max(1, dayNumber);
		}

		/// <summary>
		/// With MinDaysBetweenOrders 3 and a last spawn on day 5, day 7 is on cooldown (7 − 5 = 2
		/// &lt; 3) and day 8 is not. A customer who has never spawned an order is never on
		/// cooldown.
		/// </summary>
		public bool IsCustomerOnCooldown(SpecialOrderCustomerDef customer, int dayNumber)
		{
			if (customer == null || customer.MinDaysBetweenOrders <= 0)
				return false;
			if (!_lastSpawnDayByCustomer.TryGetValue(customer.Id, out int lastDay))
				return false;
			return (dayNumber - lastDay) < customer.MinDaysBetweenOrders;
		}

		public List<SpecialOrderDef> CollectEligible(
			ICollection<string> activeDefIds,
			ICollection<string> activeCustomerKeys,
			int prestigePoints,
			int dayNumber)
		{
			var list = new List<SpecialOrderDef>();
			for (int i = 0; i < _defs.Count; i++)
			{
				var def = _defs[i];
				if (!IsEligible(def, activeDefIds, activeCustomerKeys, prestigePoints, dayNumber))
					continue;

				list.Add(def);
			}

			return list;
		}

		/// <summary>
		/// Checks run in this order: enabled; pool open (a pool below 1 counts as 1); prestige; not
		/// completed; not already active; customer not holding another active order; customer
		/// unlock, type and cooldown; chain predecessor completed. If the def's customer cannot be
		/// resolved, the customer checks are skipped.
		/// </summary>
		public bool IsEligible(
			SpecialOrderDef def,
			ICollection<string> activeDefIds,
			ICollection<string> activeCustomerKeys,
			int prestigePoints,
			int dayNumber)
		{
			if (def == null || !def.Enabled)
				return false;

			if (!_openPools.Contains(Mathf.Max(1, def.Pool)))
				return false;

			if (prestigePoints < Math.Max(0, def.RequiredPrestige))
				return false;

			if (IsCompleted(def.Id))
				return false;

			if (activeDefIds != null && activeDefIds.Contains(def.Id))
				return false;

			// The key falls back to the def's raw CustomerId or CustomerName. So even a customer
			// that is not in the list is limited to one active order per key.
			var customer = ResolveCustomer(def);
			var customerKey = ResolveCustomerKey(def, customer);
			if (activeCustomerKeys != null && !string.IsNullOrWhiteSpace(customerKey) &&
				ContainsIgnoreCase(activeCustomerKeys, customerKey))
			{
				return false;
			}

			if (customer != null)
			{
				if (!IsCustomerUnlocked(customer, prestigePoints))
					return false;
				if (!customer.AllowsType(def.Type))
					return false;
				if (IsCustomerOnCooldown(customer, dayNumber))
					return false;
			}

			// A step after the first needs the previous step of the same chain completed. If the
			// previous step is missing, the def is blocked.
			if (def.HasChain && def.ChainStep > 1)
			{
				var prev = FindPreviousChainStep(def.ChainId, def.ChainStep);
				if (prev == null || !IsCompleted(prev.Id))
					return false;
			}

			return true;
		}

		/// <summary>
		/// Each def weighs its customer's SpawnWeight, or 1 when it has no customer. For example,
		/// with weights 1 and 3 the roll falls in [0, 4): a roll of 0 picks the first def, and 1 to
		/// 3 pick the second.
		/// </summary>
		public SpecialOrderDef PickWeighted(List<SpecialOrderDef> eligible)
		{
			if (eligible == null || eligible.Count == 0)
				return null;

			int total = 0;
			for (int i = 0; i < eligible.Count; i++)
				total += ResolveSpawnWeight(eligible[i]);

			if (total <= 0)
				return eligible[UnityEngine.Random.Range(0, eligible.Count)];

			int roll = UnityEngine.Random.Range(0, total);
			int acc = 0;
			for (int i = 0; i < eligible.Count; i++)
			{
				acc += ResolveSpawnWeight(eligible[i]);
				if (roll < acc)
					return eligible[i];
			}

			return eligible[eligible.Count - 1];
		}

		/// <summary>
		/// Looks up by CustomerId first. If that id is blank or unknown, it falls back to a
		/// case-insensitive DisplayName match on CustomerName.
		/// </summary>
		public SpecialOrderCustomerDef ResolveCustomer(SpecialOrderDef def)
		{
			if (def == null)
				return null;
			if (!string.IsNullOrWhiteSpace(def.CustomerId))
			{
				var byId = FindCustomer(def.CustomerId);
				if (byId != null)
					return byId;
			}

			return FindCustomerByName(def.CustomerName);
		}

		/// <summary>
		/// Prefers the resolved customer's Id, then the def's raw CustomerId, then CustomerName,
		/// which may be null.
		/// </summary>
		public string ResolveCustomerKey(SpecialOrderDef def, SpecialOrderCustomerDef customer = null)
		{
			if (customer == null)
				customer = ResolveCustomer(def);
			if (customer != null && !string.IsNullOrWhiteSpace(customer.Id))
				return customer.Id;
			if (def != null && !string.IsNullOrWhiteSpace(def.CustomerId))
				return def.CustomerId;
			return def?.CustomerName;
		}

		/// <summary>
		/// Unknown ids are ignored.
		/// </summary>
		public void NotifySucceeded(string defId)
		{
			var def = Find(defId);
			if (def == null)
				return;

			_completedDefIds.Add(def.Id);
			if (!def.HasChain)
				return;

			AdvanceChainAfterStep(def, succeeded: true);
		}

		/// <summary>
		/// Failure also counts as completion, so a failed def is not offered again and its chain
		/// still advances.
		/// </summary>
		public void NotifyFailed(string defId)
		{
			var def = Find(defId);
			if (def == null)
				return;

			_completedDefIds.Add(def.Id);
			if (!def.HasChain)
				return;

			AdvanceChainAfterStep(def, succeeded: false);
		}

		/// <summary>
		/// Removes the completed ids of every def in the chain (ChainId compared ignoring case),
		/// then recomputes Enabled. Step 1 becomes enabled again, and later steps are disabled
		/// until their predecessors complete again.
		/// </summary>
		public void ResetChainToStart(string chainId)
		{
			if (string.IsNullOrWhiteSpace(chainId))
				return;

			var removeIds = new List<string>();
			// Ids are collected first because removing from a HashSet while enumerating it throws.
			foreach (var id in _completedDefIds)
			{
				var d = Find(id);
				if (d != null && d.HasChain && string.Equals(d.ChainId, chainId, StringComparison.OrdinalIgnoreCase))
					removeIds.Add(id);
			}

			for (int i = 0; i < removeIds.Count; i++)
				_completedDefIds.Remove(removeIds[i]);

			NormalizeChainDefaults();
		}

		/// <summary>
		/// At a final step this only logs. Otherwise the next step is enabled and its pool is
		/// switched to or added, depending on ExclusivePoolSwitchOnChainAdvance.
		/// </summary>
		private void AdvanceChainAfterStep(SpecialOrderDef def, bool succeeded)
		{
			if (def == null || !def.HasChain)
				return;

			var next = FindChainStep(def.ChainId, def.ChainStep + 1);
			var outcome = succeeded ? "сдан" : "провален";
			if (next == null)
			{
				Debug.Log($"[SpecialOrders] Цепочка «{def.ChainId}»: финальный шаг {def.ChainStep} («{def.Id}») {outcome}.");
				return;
			}

			next.Enabled = true;
			AdvancePoolsForChainStep(next);
			Debug.Log($"[SpecialOrders] Цепочка «{def.ChainId}»: шаг {def.ChainStep} {outcome} → шаг {next.ChainStep} («{next.Id}»), пулы [{FormatPools(_openPools)}].");
		}

		/// <summary>Restores pools, completed ids and customer spawn days from autosave.</summary>
		public bool TryRestoreRuntimeState(
			IReadOnlyCollection<int> openPools,
			IReadOnlyCollection<string> completedDefIds,
			IReadOnlyDictionary<string, int> lastSpawnDayByCustomer)
		{
			// Everything is checked before anything is overwritten, so a rejected save leaves the
			// state as it was.
			if (!CanRestoreRuntimeState(openPools, completedDefIds, lastSpawnDayByCustomer))
				return false;

			// An empty saved pool set keeps the current pools, instead of letting SetOpenPools
			// fall back to pool 1.
			if (openPools.Count > 0)
				SetOpenPools(openPools);

			_completedDefIds.Clear();
			foreach (var id in completedDefIds)
				_completedDefIds.Add(id);

			_lastSpawnDayByCustomer.Clear();
			foreach (var kv in lastSpawnDayByCustomer)
				_lastSpawnDayByCustomer[kv.Key] = kv.Value;

			// Chain Enabled flags depend on the completed ids, so they are recomputed after the
			// restore.
			NormalizeChainDefaults();
			return true;
		}

		/// <summary>
		/// A completed id that no longer exists in the catalog, or a blank customer or a spawn day
		/// below 1, rejects the whole saved state.
		/// </summary>
		public bool CanRestoreRuntimeState(
			IReadOnlyCollection<int> openPools,
			IReadOnlyCollection<string> completedDefIds,
			IReadOnlyDictionary<string, int> lastSpawnDayByCustomer)
		{
			// Pool values are not checked here; SetOpenPools later drops any below 1.
			if (openPools == null || completedDefIds == null || lastSpawnDayByCustomer == null)
				return false;

			foreach (var id in completedDefIds)
			{
				if (string.IsNullOrWhiteSpace(id) || Find(id) == null)
					return false;
			}

			foreach (var kv in lastSpawnDayByCustomer)
			{
				if (string.IsNullOrWhiteSpace(kv.Key) || kv.Value < 1)
					return false;
			}

			return true;
		}

		/// <summary>
		/// Without exclusive switching, earlier pools stay open alongside the new one.
		/// </summary>
		private void AdvancePoolsForChainStep(SpecialOrderDef nextStep)
		{
			if (nextStep == null)
				return;

			var nextPool = Math.Max(1, nextStep.Pool);
			if (ExclusivePoolSwitchOnChainAdvance)
			{
				SwitchToPool(nextPool);
				return;
			}

			UnlockPool(nextPool);
		}

		private int ResolveSpawnWeight(SpecialOrderDef def)
		{
			var customer = ResolveCustomer(def);
			if (customer == null)
				return 1;
			return Mathf.Max(1, customer.SpawnWeight);
		}

		/// <summary>
		/// Defs without a chain are left untouched. First steps (ChainStep 1 or less) are always
		/// enabled; later steps are enabled only when the previous step is completed.
		/// </summary>
		private void NormalizeChainDefaults()
		{
			for (int i = 0; i < _defs.Count; i++)
			{
				var def = _defs[i];
				if (def == null || !def.HasChain)
					continue;

				if (def.ChainStep <= 1)
				{
					def.Enabled = true;
					continue;
				}

				var prev = FindPreviousChainStep(def.ChainId, def.ChainStep);
				def.Enabled = prev != null && IsCompleted(prev.Id);
			}
		}

		private SpecialOrderDef FindPreviousChainStep(string chainId, int step)
		{
			return FindChainStep(chainId, step - 1);
		}

		/// <summary>
		/// Returns the first def whose ChainId matches ignoring case and whose step is equal, so if
		/// a step number is duplicated, the earlier def wins.
		/// </summary>
		private SpecialOrderDef FindChainStep(string chainId, int step)
		{
			if (string.IsNullOrWhiteSpace(chainId) || step < 1)
				return null;

			for (int i = 0; i < _defs.Count; i++)
			{
				var def = _defs[i];
				if (def == null || !def.HasChain)
					continue;
				if (!string.Equals(def.ChainId, chainId, StringComparison.OrdinalIgnoreCase))
					continue;
				if (def.ChainStep == step)
					return def;
			}

			return null;
		}

		/// <summary>
		/// Builds a sorted copy for logging: {3, 1} becomes "1, 3".
		/// </summary>
		private static string FormatPools(IEnumerable<int> pools)
		{
			var list = new List<int>();
			if (pools != null)
			{
				foreach (var p in pools)
					list.Add(p);
			}

			list.Sort();
			return string.Join(", ", list);
		}

		/// <summary>
		/// Linear scan, so matching ignores case whatever comparer the caller's collection uses.
		/// </summary>
		private static bool ContainsIgnoreCase(ICollection<string> names, string value)
		{
			foreach (var n in names)
			{
				if (string.Equals(n, value, StringComparison.OrdinalIgnoreCase))
					return true;
			}

			return false;
		}
	}
}
