using System.IO;
using UnityEngine;

namespace RAID.Ralvelia
{
    /// <summary>
    /// Картинка слота — файл *.thumb.png рядом с сохранением. Снимки экрана здесь не делаются
    /// (нечем рендерить), поэтому у слота нет картинки и карточка её не показывает.
    /// </summary>
    public static class SaveSlotThumbnail
    {
        private const string Extension = ".thumb.png";

        private static string GetPath(string slotId)
        {
            if (string.IsNullOrWhiteSpace(slotId))
                return string.Empty;
            return Path.Combine(LoadGameSaveBrowser.DirectoryPath, Landenia.Saving.SaveFileStorage.NormalizeSlotId(slotId) + Extension);
        }

        /// <summary>
        /// Без рендерера картинку не из чего получить: всегда false, sprite и texture — null.
        /// </summary>
        public static bool TryLoadSprite(string slotId, out Sprite sprite, out Texture2D texture)
        {
            sprite = null;
            texture = null;
            return false;
        }

        public static bool TryDelete(string slotId)
        {
            string path = GetPath(slotId);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return false;

            File.Delete(path);
            return true;
        }

        /// <summary>
        /// Освобождает спрайт и текстуру, загруженные для карточки слота.
        /// </summary>
        public static void Dispose(LoadGameSlotInfo slot)
        {
            if (slot == null)
                return;

            if (slot.Thumbnail != null)
                Object.Destroy(slot.Thumbnail);
            if (slot.ThumbnailTexture != null)
                Object.Destroy(slot.ThumbnailTexture);

            slot.Thumbnail = null;
            slot.ThumbnailTexture = null;
            slot.HasThumbnail = false;
        }
    }
}
