/*
 * Describes a cradle that turns a base monster into a mutant: a display name, a maximum quantity
 * and a list of recipes. TryGetRecipe finds the recipe for a requested mutant, and each
 * MutationRecipe works out its own duration and validity.
 */
using System.Collections.Generic;
using Landenia.Saving;
using UnityEngine;

namespace Landenia
{
    [CreateAssetMenu(fileName = "MutationCradleData", menuName = "EviLab/Data/Mutation Cradle")]
    public class MutationCradleData : SaveIdentifiableData
    {
        [SerializeField] private string _displayName;
        [SerializeField, Min(1)] private int _maxQuantity = 1;
        [SerializeField] private MutationRecipe[] _recipes;

        public string DisplayName => _displayName;

        public IReadOnlyList<MutationRecipe> Recipes => _recipes;

        /// <summary>
        /// Clamped on read as well as in OnValidate, so a 0 set outside the inspector still reads
        /// as 1.
        /// </summary>
        public int MaxQuantity => Mathf.Max(1, _maxQuantity);

        public bool TryGetRecipe(MonsterData mutant, out MutationRecipe recipe)
        {
            recipe = null;

            if (mutant == null || _recipes == null)
                return false;

            // The first valid recipe for the mutant wins. Null entries, entries for other mutants
            // and invalid entries are skipped, so an invalid duplicate placed before a valid one
            // does not block it.
            for (int i = 0; i < _recipes.Length; i++)
            {
                MutationRecipe value = _recipes[i];

                if (value == null)
                    continue;

                if (value.Mutant != mutant)
                    continue;

                if (!value.IsValid)
                    continue;

                recipe = value;
                return true;
            }

            return false;
        }

        private void OnValidate()
        {
            _maxQuantity = Mathf.Max(1, _maxQuantity);
        }
    }

    [System.Serializable]
    public sealed class MutationRecipe
    {
        [SerializeField] private MonsterData _baseMonster;
        [SerializeField] private MonsterData _mutant;

        [Tooltip("0 = GrowthDuration мутанта")]
        [SerializeField, Min(0f)] private double _irradiationDuration;

        public MonsterData BaseMonster => _baseMonster;

        public MonsterData Mutant => _mutant;

        /// <summary>
        /// A positive irradiation time takes priority; otherwise the mutant's GrowthDuration is
        /// used. For example, 0 with a growth of 30 gives 30, while 12 gives 12 whatever the growth
        /// is, and a missing mutant gives 0.
        /// </summary>
        public double GetDuration()
        {
            if (_irradiationDuration > 0.0)
                return _irradiationDuration;

            if (_mutant == null)
                return 0.0;

            return _mutant.GrowthDuration;
        }

        /// <summary>
        /// Needs both monsters and a positive duration, so irradiation 0 with a mutant whose growth
        /// is 0 counts as invalid and TryGetRecipe skips it.
        /// </summary>
        public bool IsValid => _baseMonster != null && _mutant != null && GetDuration() > 0.0;
    }
}
