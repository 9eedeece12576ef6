/*
 * Reports the stockman figures that shipment throughput is built from: the number of stockmen in
 * running rooms, and each one's shipping rate converted from units per game hour to units per game
 * second. Either value is 0 when the service, the role or the shipment effect is missing.
 */
using UnityEngine;

namespace Landenia
{
    public class ShipmentRateService
    {
        private const double GameSecondsPerHour = 3600.0;

        private readonly OperationalWorkforceService _operationalWorkforceService;
        private readonly EmployeeRoleData _stockmanRoleData;

        public ShipmentRateService(
            OperationalWorkforceService operationalWorkforceService,
            EmployeeRoleData stockmanRoleData)
        {
            _operationalWorkforceService = operationalWorkforceService;
            _stockmanRoleData = stockmanRoleData;
        }

        public int GetOperationalStockmanCount()
        {
            if (_operationalWorkforceService == null)
            {
                return 0;
            }

            if (_stockmanRoleData == null)
            {
                return 0;
            }

            return _operationalWorkforceService.GetOperationalEmployeeCount(_stockmanRoleData);
        }

        public double GetUnitsPerStockmanPerGameSecond()
        {
            if (_stockmanRoleData == null)
            {
                return 0.0;
            }

            // A stockman role without a shipment effect ships nothing instead of raising an error.
            if (!_stockmanRoleData.TryGetEffect(out ShipmentEffectData effectData))
            {
                return 0.0;
            }

            // For example, 7200 units per game hour divided by 3600 gives 2 units per stockman per
            // game second.
            return effectData.UnitsPerGameHour / GameSecondsPerHour;
        }
    }
}
