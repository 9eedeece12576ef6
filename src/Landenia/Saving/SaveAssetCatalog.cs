/*
 * Maps save IDs to the SaveIdentifiableData assets in a serialized list. TryGet and Contains build
 * an ordinal-keyed dictionary from that list on first use and reuse it afterwards. OnEnable clears
 * the built flag, so the next query rebuilds the dictionary from the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Landenia.Saving
{
    /// <summary>
    /// Справочник save-ID всех IdentifiableData.
    /// Загружается из Resources и не хранит runtime-состояния игрока.
    /// </summary>
    [CreateAssetMenu(
        fileName = "SaveAssetCatalog",
        menuName = "TalbeRix/Saves/Asset Catalog")]
    public sealed class SaveAssetCatalog : ScriptableObject
    {
        public const string ResourceName = "SaveAssetCatalog";

        [SerializeField]
        private List<SaveIdentifiableData> _assets = new();

        /// <summary>
        /// Ordinal comparison makes lookups exact and case-sensitive, so "Abc" and "abc" are
        /// separate keys.
        /// </summary>
        private readonly Dictionary<string, SaveIdentifiableData> _assetById =
            new(StringComparer.Ordinal);

        private bool _isBuilt;

        public IReadOnlyList<SaveIdentifiableData> Assets => _assets;

        public static SaveAssetCatalog LoadDefault()
        {
            return Resources.Load<SaveAssetCatalog>(ResourceName);
        }

        public bool TryGet(string saveId, out SaveIdentifiableData asset)
        {
            EnsureLookupBuilt();

            if (string.IsNullOrWhiteSpace(saveId))
            {
                asset = null;
                return false;
            }

            return _assetById.TryGetValue(saveId, out asset);
        }

        /// <summary>
        /// Returns false both when the ID is missing and when the stored asset is not a T. In
        /// either case asset stays null.
        /// </summary>
        public bool TryGet<T>(string saveId, out T asset)
            where T : SaveIdentifiableData
        {
            asset = null;

            if (!TryGet(saveId, out SaveIdentifiableData rawAsset))
                return false;

            asset = rawAsset as T;
            return asset != null;
        }

        public bool Contains(string saveId)
        {
            EnsureLookupBuilt();
            return !string.IsNullOrWhiteSpace(saveId) &&
                   _assetById.ContainsKey(saveId);
        }

        private void OnEnable()
        {
            _isBuilt = false;
        }

        private void EnsureLookupBuilt()
        {
            if (_isBuilt)
                return;

            // The dictionary lives across rebuilds, so entries from the previous build are cleared
            // before the list is read again.
            _assetById.Clear();

            if (_assets == null)
            {
                _isBuilt = true;
                return;
            }

            for (int i = 0; i < _assets.Count; i++)
            {
                SaveIdentifiableData asset = _assets[i];
                // Null entries and assets without a save ID are skipped, so no lookup can ever
                // return them.
                if (asset == null || !asset.HasSaveId)
                    continue;

                // On a duplicate ID the entry earliest in list order wins; each later one is
                // logged and left out of the lookup.
                if (_assetById.ContainsKey(asset.SaveId))
                {
                    Debug.LogError(
                        $"[Saves] В каталоге повторяется ID {asset.SaveId} ({asset.name}).",
                        this);
                    continue;
                }

                _assetById.Add(asset.SaveId, asset);
            }

            _isBuilt = true;
        }
    }
}
