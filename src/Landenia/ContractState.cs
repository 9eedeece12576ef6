/*
 * Names five states a contract can take, from offered to expired.
 */
using UnityEngine;

namespace Landenia
{
    public enum ContractState
    {
        Offered,
        Active,
        Delivered,
        Failed,
        Expired
    }
}
