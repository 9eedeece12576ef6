/*
 * Models a special order in play: its monster positions with reservation progress, a countdown in
 * game days, rewards, report texts and the Russian labels shown in the UI. Game time arrives
 * through TickGameSeconds, which converts seconds to days; the order is expired at zero. An
 * experimental order may start with an unresolved first position, and TryResolveExperimental must
 * fill it before the order can count as fully complete. Report texts fall back to the customer's.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Landenia;

namespace RAID.Ralvelia
{
	/// <summary>One line in an order. Experimental slot 0 may be <see cref="MonsterData"/> == null until it is resolved.</summary>
	public sealed class SpecialOrderPosition
	{
		public MonsterData Monster { get; private set; }
		public string DisplayLabel { get; private set; }
		public int Required { get; }
		public int Reserved { get; private set; }
		public bool IsUnresolved { get; private set; }
		/// <summary>
		/// An unresolved position is never complete, even though its Required is 1.
		/// </summary>
		public bool IsComplete => !IsUnresolved && Reserved >= Required;

		public string ProgressText => IsUnresolved ? "? / 1" : $"{Reserved} / {Required}";

		/// <summary>
		/// Only positive deltas count, and the total is capped at Required. With Required 3 and
		/// Reserved 2, AddReserved(5) gives 3. Unresolved positions ignore the call.
		/// </summary>
		public void AddReserved(int delta)
		{
			if (IsUnresolved || delta <= 0)
				return;
			Reserved = Math.Clamp(Reserved + delta, 0, Required);
		}

		public SpecialOrderPosition(MonsterData monster, string displayLabel, int required, int reserved = 0)
		{
			Monster = monster;
			DisplayLabel = string.IsNullOrWhiteSpace(displayLabel)
				? (monster != null ? monster.DisplayName : "Монстр")
				: displayLabel;
			Required = Math.Max(1, required);
			Reserved = Math.Clamp(reserved, 0, Required);
			IsUnresolved = false;
		}

		/// <summary>
		/// A placeholder with label "?" and Required 1. AddReserved and SetReserved do nothing
		/// until Resolve runs.
		/// </summary>
		public static SpecialOrderPosition CreateUnresolved()
		{
			return new SpecialOrderPosition(null, "?", 1)
			{
				IsUnresolved = true
			};
		}

		/// <summary>
		/// Acts only once. Afterwards the position behaves as a normal one with Required 1.
		/// </summary>
		public void Resolve(MonsterData monster, string displayLabel)
		{
			if (!IsUnresolved)
				return;
			Monster = monster;
			DisplayLabel = string.IsNullOrWhiteSpace(displayLabel)
				? (monster != null ? monster.DisplayName : "Монстр")
				: displayLabel;
			IsUnresolved = false;
		}

		public void SetReserved(int reserved)
		{
			if (IsUnresolved)
				return;
			Reserved = Math.Clamp(reserved, 0, Required);
		}
	}

	public sealed class SpecialOrderRuntime
	{
		/// <summary>
		/// 86400 game seconds make one order day.
		/// </summary>
		public const float SecondsPerDay = 24f * 60f * 60f;

		public string Id { get; }
		/// <summary>Catalog key for restore-by-reference (if present).</summary>
		public string DefId { get; }
		/// <summary>Prestige tab this offer belongs to (1 = базовый).</summary>
		public int Pool { get; }
		/// <summary>Optional chain id (trigger next pool step after Success/Fail).</summary>
		public string ChainId { get; }
		public int ChainStep { get; }
		public SpecialOrderCustomerInfo Customer { get; }
		public SpecialOrderType Type { get; }
		public string FlavorText { get; }
		public double RewardMoney { get; }
		public int RewardPrestige { get; }
		public int FailPrestigePenalty { get; }
		public int DurationDays { get; }
		public int QueueIndex { get; }

		public float RemainingDays { get; private set; }
		public string SuccessReport { get; }
		public string FailReport { get; }

		public IReadOnlyList<SpecialOrderPosition> Positions => _positions;

		public bool HasChain => !string.IsNullOrWhiteSpace(ChainId);

		/// <summary>
		/// Only the first position is checked for a pending pick.
		/// </summary>
		public bool NeedsMonsterPick =>
			Type == SpecialOrderType.Experimental
			&& _positions.Count > 0
			&& _positions[0].IsUnresolved;

		public bool IsFullyComplete
		{
			get
			{
				// An order with no positions is never complete.
				if (NeedsMonsterPick || _positions.Count == 0)
					return false;

				for (int i = 0; i < _positions.Count; i++)
				{
					if (!_positions[i].IsComplete)
						return false;
				}

				return true;
			}
		}

		private readonly List<SpecialOrderPosition> _positions;

		public string TypeLabel => Type == SpecialOrderType.Experimental
			? "ЭКСПЕРИМЕНТАЛЬНЫЙ ЗАКАЗ"
			: "ИССЛЕДОВАТЕЛЬСКИЙ ЗАКАЗ";

		public string RequirementsHeader
		{
			get
			{
				int total = 0;
				for (int i = 0; i < _positions.Count; i++)
					total += _positions[i].Required;
				return $"ТРЕБУЕТСЯ: {total} {MonstersWord(total)}";
			}
		}

		/// <summary>
		/// For example, 43200 game seconds removes 0.5 days. Remaining time is floored at 0, and
		/// ticking stops once the order has expired.
		/// </summary>
		public void TickGameSeconds(float gameSeconds)
		{
			if (RemainingDays <= 0f || gameSeconds <= 0f)
				return;

			RemainingDays = Math.Max(0f, RemainingDays - gameSeconds / SecondsPerDay);
		}

		public bool IsExpired => RemainingDays <= 0f;

		public SpecialOrderRuntime(
			string id,
			SpecialOrderCustomerInfo customer,
			SpecialOrderType type,
			string flavorText,
			double rewardMoney,
			int durationDays,
			List<SpecialOrderPosition> positions,
			string defId = null,
			int pool = 1,
			string chainId = null,
			int chainStep = 0,
			int failPrestigePenalty = 0,
			int rewardPrestige = 0,
			string successReport = null,
			string failReport = null,
			int queueIndex = 0)
		{
			Id = id;
			// DefId falls back to Id when blank.
			DefId = string.IsNullOrWhiteSpace(defId) ? id : defId;
			Pool = Mathf.Max(1, pool);
			ChainId = string.IsNullOrWhiteSpace(chainId) ? null : chainId;
			ChainStep = Math.Max(0, chainStep);
			Customer = customer ?? new SpecialOrderCustomerInfo("Заказчик");
			Type = type;
			FlavorText = flavorText ?? string.Empty;
			RewardMoney = rewardMoney;
			RewardPrestige = Math.Max(0, rewardPrestige);
			FailPrestigePenalty = Math.Max(0, failPrestigePenalty);
			// Duration is at least one day, and the countdown starts full.
			DurationDays = Math.Max(1, durationDays);
			QueueIndex = Math.Max(0, queueIndex);
			RemainingDays = DurationDays;
			SuccessReport = string.IsNullOrWhiteSpace(successReport) ? Customer.SuccessReport : successReport;
			FailReport = string.IsNullOrWhiteSpace(failReport) ? Customer.FailReport : failReport;
			// The caller's list is stored directly, so later changes to it show up in Positions.
			_positions = positions ?? new List<SpecialOrderPosition>();
		}

		/// <summary>Resolves the pending experimental slot with the picked monster and display label.</summary>
		public bool TryResolveExperimental(MonsterData monster, string displayLabel)
		{
			if (!NeedsMonsterPick)
				return false;

			_positions[0].Resolve(monster, displayLabel);
			return true;
		}

		/// <summary>
		/// Rejects NaN, infinity and values of 0 or less, so a restored order never starts expired.
		/// Values above DurationDays are accepted.
		/// </summary>
		public bool TryRestoreRemainingDays(float remainingDays)
		{
			if (float.IsNaN(remainingDays) || float.IsInfinity(remainingDays) || remainingDays <= 0f)
				return false;

			RemainingDays = remainingDays;
			return true;
		}

		/// <summary>
		/// The small subtraction stops near-whole values from rounding up: 2.00005 days shows 2,
		/// 2.1 shows 3, and 0.0001 or less shows 0.
		/// </summary>
		public static string FormatRemaining(float remainingDays)
		{
			int dayCount = Math.Max(0, Mathf.CeilToInt(remainingDays - 0.0001f));
			if (dayCount <= 0)
				return "ДО КОНЦА 0 ДНЕЙ";
			return $"ДО КОНЦА {dayCount} {DaysWord(dayCount)}";
		}

		/// <summary>
		/// A duration below 1 is shown as 1 day.
		/// </summary>
		public static string FormatDeadline(int durationDays)
		{
			int dayCount = Math.Max(1, durationDays);
			return $"СРОК {dayCount} {DaysWord(dayCount)}";
		}

		private static string MonstersWord(int count)
		{
			// Same plural rules as DaysWord: 1, 21 → МОНСТР; 2 to 4, 22 → МОНСТРА; 11 to 14 and 5
			// to 20 → МОНСТРОВ.
			int mod100 = Math.Abs(count) % 100;
			int mod10 = mod100 % 10;
			if (mod100 > 10 && mod100 < 20)
				return "МОНСТРОВ";
			if (mod10 > 1 && mod10 < 5)
				return "МОНСТРА";
			if (mod10 == 1)
				return "МОНСТР";
			return "МОНСТРОВ";
		}

		/// <summary>
		/// Russian plural forms: 1 gives ДЕНЬ, 3 gives ДНЯ, 12 gives ДНЕЙ, 22 gives ДНЯ and 25
		/// gives ДНЕЙ.
		/// </summary>
		private static string DaysWord(int days)
		{
			int mod100 = Math.Abs(days) % 100;
			int mod10 = mod100 % 10;
			if (mod100 > 10 && mod100 < 20)
				return "ДНЕЙ";
			if (mod10 > 1 && mod10 < 5)
				return "ДНЯ";
			if (mod10 == 1)
				return "ДЕНЬ";
			return "ДНЕЙ";
		}
	}
}
