/*
 * Reports the seller figures that sales capacity is built from: how many sellers work in running
 * rooms, and how many active orders each one can hold. The per-seller figure is read from the
 * seller role's order-capacity effect. Both methods return 0 when their inputs are missing.
 */
using UnityEngine;

namespace Landenia
{
    public class SalesCapacityService
    {
        private readonly OperationalWorkforceService _operationalWorkforceService;
        private readonly EmployeeRoleData _sellerRoleData;

        public SalesCapacityService(
            OperationalWorkforceService operationalWorkforceService,
            EmployeeRoleData sellerRoleData)
        {
            _operationalWorkforceService = operationalWorkforceService;
            _sellerRoleData = sellerRoleData;
        }

        public int GetOperationalSellerCount()
        {
            if (_operationalWorkforceService == null || _sellerRoleData == null)
            {
                return 0;
            }

            return _operationalWorkforceService.GetOperationalEmployeeCount(_sellerRoleData);
        }

        public int GetActiveOrderCapacityPerSeller()
        {
            if (_sellerRoleData == null)
            {
                return 0;
            }

            // A seller role without an order-capacity effect gives no capacity instead of an
            // error.
            if (!_sellerRoleData.TryGetEffect(out OrderCapacityEffectData effectData))
            {
                return 0;
            }

            return effectData.ActiveOrderCapacity;
        }
    }
}
