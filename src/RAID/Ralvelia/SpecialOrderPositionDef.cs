using System;
using Landenia;
using UnityEngine;

namespace RAID.Ralvelia
{
	/// <summary>
	/// One line of a catalog order. An unresolved line is filled by the player's monster pick;
	/// a line without a Monster gets one guessed from its label when the order is issued.
	/// </summary>
	[Serializable]
	public sealed class SpecialOrderPositionDef
	{
		public MonsterData Monster;

		[Tooltip("Подпись позиции. Пусто — имя монстра.")]
		public string DisplayLabel = "";

		/// <summary>
		/// Values below 1 are raised to 1 when the order is issued.
		/// </summary>
		[Min(1)]
		public int Required = 1;

		[Tooltip("Монстр выбирается игроком (экспериментальный заказ).")]
		public bool Unresolved;

		/// <summary>
		/// Shallow copy; the MonsterData asset is shared, not duplicated.
		/// </summary>
		public SpecialOrderPositionDef Clone() => new SpecialOrderPositionDef
		{
			Monster = Monster,
			DisplayLabel = DisplayLabel,
			Required = Required,
			Unresolved = Unresolved
		};
	}
}
