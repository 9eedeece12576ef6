/*
 * Unity asset, created from the editor's Create menu, that holds an editable list of organization
 * names for basic orders and exposes it as a read-only view.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RAID.Ralvelia
{
    [CreateAssetMenu(fileName = "BasicOrderCustomers", menuName = "RAID/Ralvelia/Basic Order Customers", order = 50)]
    public sealed class BasicOrderCustomerCatalog : ScriptableObject
    {
        [Tooltip("Названия организаций, выдающих обычные заказы. Пустые строки игнорируются.")]
        [SerializeField] private List<string> _organizations = new List<string>();

        public IReadOnlyList<string> Organizations => _organizations;
    }
}
