/*
 * Tutorial steps take implicit values in declaration order, from Welcome at zero to Done last, so
 * inserting a step renumbers every later one. TutorialSpeechMode chooses modal or sticky speech.
 */
namespace RAID.Ralvelia
{
    public enum TutorialStepId
    {
        Welcome,

        CameraPan,
        CameraZoom,
        CameraRotate,

        SalesCycleIntro,

        OpenLab,
        LabSetupChecklist,

        StartGrowing,
        OpenWarehouse,
        WarehouseSetup,
        OpenSales,
        SalesSetup,

        OrdersMenuHint,

        Recap,
        PrestigeChallenge,
        SpecialOrdersIntro,
        CompleteSpecialOrders,
        Finale,

        Done
    }

    public enum TutorialSpeechMode
    {
        Modal,
        Sticky
    }
}
