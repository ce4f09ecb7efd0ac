using System;
using SimpleFileBrowser;

namespace TallaFen.TS.UI
{
    /// <summary>
    /// Выбор изображения (jpg, png, webp) в файловом диалоге. onPicked получает путь к файлу; при отмене не вызывается.
    /// </summary>
    public static class ImagePickerUtility
    {
        public static void PickImage(Action<string> onPicked)
        {
            FileBrowser.SetFilters(false, ".jpg", ".jpeg", ".png", ".webp");
            FileBrowser.ShowLoadDialog(
                paths =>
                {
                    if (paths != null && paths.Length > 0)
                    {
                        onPicked?.Invoke(paths[0]);
                    }
                },
                null,
                FileBrowser.PickMode.Files,
                false,
                null,
                null,
                "Выберите изображение",
                "Выбрать");
        }
    }
}
