using System;
using UnityEngine;

namespace RAID.Ralvelia
{
	/// <summary>
	/// Catalog entry for one special order. The customer is looked up by CustomerId, then by
	/// CustomerName; PortraitHint is only used when no catalog customer matches.
	/// </summary>
	[Serializable]
	public sealed class SpecialOrderDef
	{
		public string Id = "order";

		[Header("Customer")]
		public string CustomerId = "";
		public string CustomerName = "Заказчик";
		public string PortraitHint = "?";

		[Header("Order")]
		public SpecialOrderType Type = SpecialOrderType.Research;

		[TextArea(2, 4)]
		public string FlavorText = "";

		public SpecialOrderPositionDef[] Positions = Array.Empty<SpecialOrderPositionDef>();

		[Min(0)]
		public double RewardMoney;

		[Min(0)]
		public int RewardPrestige;

		[Tooltip("Штраф ОП при провале.")]
		[Min(0)]
		public int FailPrestigePenalty;

		[Min(1)]
		public int DurationDays = 3;

		[Header("Unlock / pools")]
		[Tooltip("Вкладка престижа (1 = базовый). Меньше 1 считается как 1.")]
		[Min(1)]
		public int Pool = 1;

		[Min(0)]
		public int RequiredPrestige;

		/// <summary>
		/// The catalog state rewrites this for chain steps: step 1 is always enabled, later steps
		/// only once the previous step is completed.
		/// </summary>
		public bool Enabled = true;

		[Header("Chain")]
		public bool IsChain;
		public string ChainId = "";

		[Min(0)]
		public int ChainStep;

		[Header("Reports")]
		[Tooltip("Пусто — отчёт заказчика.")]
		[TextArea(1, 3)]
		public string SuccessReportOverride = "";

		[Tooltip("Пусто — отчёт заказчика.")]
		[TextArea(1, 3)]
		public string FailReportOverride = "";

		/// <summary>
		/// A chain needs both the flag and an id; a flagged def with a blank ChainId is a plain
		/// order.
		/// </summary>
		public bool HasChain => IsChain && !string.IsNullOrWhiteSpace(ChainId);

		/// <summary>
		/// Deep copy of the positions, so the catalog state can change Enabled on its copies
		/// without touching the asset. Values are copied as they are; floors apply where they are
		/// read.
		/// </summary>
		public SpecialOrderDef Clone()
		{
			return new SpecialOrderDef
			{
				Id = Id,
				CustomerId = CustomerId,
				CustomerName = CustomerName,
				PortraitHint = PortraitHint,
				Type = Type,
				FlavorText = FlavorText,
				Positions = Positions == null
					? Array.Empty<SpecialOrderPositionDef>()
					: Array.ConvertAll(Positions, p => p?.Clone()),
				RewardMoney = RewardMoney,
				RewardPrestige = RewardPrestige,
				FailPrestigePenalty = FailPrestigePenalty,
				DurationDays = DurationDays,
				Pool = Pool,
				RequiredPrestige = RequiredPrestige,
				Enabled = Enabled,
				IsChain = IsChain,
				ChainId = ChainId,
				ChainStep = ChainStep,
				SuccessReportOverride = SuccessReportOverride,
				FailReportOverride = FailReportOverride
			};
		}
	}
}
