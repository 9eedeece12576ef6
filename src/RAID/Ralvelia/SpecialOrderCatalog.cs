/*
 * Editor-authored data for special orders: customer definitions, slot tiers gated by prestige, and
 * a catalog asset that exposes default open pools, tiers, customers and order defs as read-only
 * lists. A separate asset wraps a single customer definition. Customer defs are meant to be cloned
 * into runtime state, and Clone clamps values that the selection logic divides or weighs by.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RAID.Ralvelia
{
	[Serializable]
	public sealed class SpecialOrderCustomerDef
	{
		[Header("Unlock / spawn")]
		[Min(0)]
		public int RequiredPrestige;

		[Tooltip("Вес в случайной выдаче (больше = чаще).")]
		[Min(1)]
		public int SpawnWeight = 1;

		[Tooltip("Минимум игровых дней между заказами этого заказчика. 0 = без кулдауна.")]
		[Min(0)]
		public int MinDaysBetweenOrders;

		[Header("Order types")]
		public bool AllowsResearch = true;
		public bool AllowsExperimental = true;

		public Sprite Icon;

		[TextArea(2, 4)]
		public string Description = "";

		[Header("Reports")]
		[TextArea(1, 3)]
		public string SuccessReport = "Партия принята. Хорошая работа.";

		[TextArea(1, 3)]
		public string FailReport = "Срок сорван. Контакт разочарован.";

		public string PortraitHint = "?";

		public string Id = "customer";
		public string DisplayName = "Заказчик";

		/// <summary>
		/// Copies every field but clamps two of them. A SpawnWeight of 0 becomes 1 and a
		/// MinDaysBetweenOrders of -3 becomes 0. RequiredPrestige is copied as is.
		/// </summary>
		public SpecialOrderCustomerDef Clone() => new SpecialOrderCustomerDef
		{
			Id = Id,
			DisplayName = DisplayName,
			Description = Description,
			PortraitHint = PortraitHint,
			Icon = Icon,
			RequiredPrestige = RequiredPrestige,
			SpawnWeight = Mathf.Max(1, SpawnWeight),
			MinDaysBetweenOrders = Math.Max(0, MinDaysBetweenOrders),
			AllowsResearch = AllowsResearch,
			AllowsExperimental = AllowsExperimental,
			SuccessReport = SuccessReport,
			FailReport = FailReport
		};

		/// <summary>
		/// Every type other than Experimental is governed by AllowsResearch.
		/// </summary>
		public bool AllowsType(SpecialOrderType type)
		{
			return type == SpecialOrderType.Experimental
				? AllowsExperimental
				: AllowsResearch;
		}
	}

	[Serializable]
	public sealed class SpecialOrderSlotTier
	{
		[Min(0)]
		public int RequiredPrestige;

		[Min(1)]
		public int SlotCount = 2;
	}

	[CreateAssetMenu(fileName = "SpecialOrderCatalog", menuName = "RAID/Ralvelia/Special Order Catalog", order = 50)]
	public sealed class SpecialOrderCatalog : ScriptableObject
	{
		/// <summary>
		/// Pool 1 is open by default.
		/// </summary>
		[SerializeField] private int[] _defaultOpenPools = { 1 };
		/// <summary>
		/// Defaults give 2 slots from prestige 0, 3 from 25 and 4 from 60. Runtime state clamps and
		/// sorts whatever tiers are set here.
		/// </summary>
		[SerializeField] private SpecialOrderSlotTier[] _slotTiers =
		{
			new SpecialOrderSlotTier { RequiredPrestige = 0, SlotCount = 2 },
			new SpecialOrderSlotTier { RequiredPrestige = 25, SlotCount = 3 },
			new SpecialOrderSlotTier { RequiredPrestige = 60, SlotCount = 4 }
		};

		[SerializeField] private SpecialOrderCustomerDef[] _customers = Array.Empty<SpecialOrderCustomerDef>();
		[SerializeField] private SpecialOrderDef[] _orders = Array.Empty<SpecialOrderDef>();

		public IReadOnlyList<int> DefaultOpenPools => _defaultOpenPools;
		public IReadOnlyList<SpecialOrderSlotTier> SlotTiers => _slotTiers;
		public IReadOnlyList<SpecialOrderCustomerDef> Customers => _customers;
		public IReadOnlyList<SpecialOrderDef> Orders => _orders;
	}

	[CreateAssetMenu(fileName = "SpecialOrderCustomer", menuName = "RAID/Ralvelia/Special Order Customer", order = 51)]
	public sealed class SpecialOrderCustomerAsset : ScriptableObject
	{
		[SerializeField] private SpecialOrderCustomerDef _customer = new SpecialOrderCustomerDef();
		public SpecialOrderCustomerDef Customer => _customer;
	}
}
