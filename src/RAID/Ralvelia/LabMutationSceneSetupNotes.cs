/*
 * Stores an editable setup checklist for the mutation lab that the inspector shows as a multi-line
 * text area; it has no runtime behaviour.
 */
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Как собрать процесс мутации в лабтаблице.
    /// UI-сборка: <see cref="LabMutationUiBuilder"/> -----[Ralvelia] Build Lab Mutation UI.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LabMutationSceneSetupNotes : MonoBehaviour
    {
        /// <summary>
        /// The text area shows 8 to 20 lines. Nothing in this class reads the string.
        /// </summary>
        [TextArea(8, 20)]
        [SerializeField]
        private string _checklist =
            "1) LabInteractable.LabKind = Mutation\n" +
            "2) Две колбы с ColbSelectable + LabMutationColb (Monster / Victim)\n" +
            "3) Canvas -----[Canvas-Mutation] + ExitButton\n" +
            "4) LabMutationController + Production + Slots + Lever + списки + GenesPanel\n" +
            "5) SO: Create → RAID/Ralvelia/Lab Mutation Config (иконки, цены ОП)\n" +
            "6) LabMutationCatalog: Base+Mutagen→ResultMonster (+ CapsulePlaceable)\n" +
            "7) Реестры: MutagenUnlock, Research, CapsuleUnlock, MonsterUnlock\n" +
            "8) UiExclusiveHub._mutationLab = LabMutationController\n" +
            "9) LabInteractionController._mutationController\n" +
            "10) EmployeeRoleData генетика → EmployeeList._geneticistRole\n" +
            "Капсулы в BuildCatalog / фильтр Cradle — отдельно (Landenia).";
    }
}
