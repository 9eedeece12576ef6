/*
 * Lab enums with explicit values: lab kinds, colb roles, two phase sequences and five mutagens.
 */
namespace RAID.Ralvelia
{
    public enum LabKind
    {
        Selection = 0,
        Mutation = 1
    }

    public enum LabMutationColbRole
    {
        Monster = 0,
        Victim = 1
    }

    /// <summary>
    /// Has no donor delivery step, so after Idle its values differ from LabProductionPhase:
    /// PendingWarehouseDelivery is 2 here and 3 there.
    /// </summary>
    public enum LabMutationPhase
    {
        Idle = 0,
        Researching = 1,
        PendingWarehouseDelivery = 2
    }

    public enum LabProductionPhase
    {
        Idle = 0,
        DeliveringDonors = 1,
        Researching = 2,
        PendingWarehouseDelivery = 3
    }

    public enum MutagenId
    {
        Fire = 0,
        Electric = 1,
        Poison = 2,
        Radiation = 3,
        Frost = 4
    }
}
