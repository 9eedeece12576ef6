/*
 * Read-only customer data for an order's UI and prestige handling. Defaults are filled in at
 * construction, so DisplayName, Description and both report texts are never null.
 */
using UnityEngine;

namespace RAID.Ralvelia
{
	/// <summary>Immutable customer block for special orders (UI + prestige).</summary>
	public sealed class SpecialOrderCustomerInfo
	{
		public string Id { get; }
		public string DisplayName { get; }
		public string PortraitHint { get; }
		public Sprite Icon { get; }
		public string Description { get; }
		public string SuccessReport { get; }
		public string FailReport { get; }

		public SpecialOrderCustomerInfo(
			string displayName,
			string portraitHint = null,
			string id = null,
			Sprite icon = null,
			string description = null,
			string successReport = null,
			string failReport = null)
		{
			// A blank id is stored as null. A null display name gets the default, but a blank
			// non-null one is kept, whereas the report texts replace blank text as well.
			// PortraitHint and Icon may stay null.
			Id = string.IsNullOrWhiteSpace(id) ? null : id;
			DisplayName = displayName ?? "Заказчик";
			PortraitHint = portraitHint;
			Icon = icon;
			Description = description ?? string.Empty;
			SuccessReport = string.IsNullOrWhiteSpace(successReport)
				? "Партия принята. Хорошая работа."
				: successReport;
			FailReport = string.IsNullOrWhiteSpace(failReport)
				? "Срок сорван. Контакт разочарован."
				: failReport;
		}
	}
}
