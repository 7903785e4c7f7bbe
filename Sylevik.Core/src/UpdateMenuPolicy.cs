namespace Sylevik.Core
{
    /// <summary>What the update row of the settings and the update badge of the side menu say and
    /// do, from the noticed newer version, a running check and a running download.</summary>
    public static class UpdateMenuPolicy
    {
        public static UpdateMenuAction Resolve(string noticedVersion, bool checking, bool downloading)
        {
            if (downloading) return UpdateMenuAction.Downloading;
            if (checking) return UpdateMenuAction.Checking;
            return string.IsNullOrEmpty(noticedVersion) ? UpdateMenuAction.Check : UpdateMenuAction.Update;
        }

        public static string Title(string noticedVersion, bool checking, bool downloading)
        {
            switch (Resolve(noticedVersion, checking, downloading))
            {
                case UpdateMenuAction.Downloading: return "Обновление скачивается";
                case UpdateMenuAction.Checking: return "Проверяем обновления…";
                case UpdateMenuAction.Update: return "Обновить до " + noticedVersion;
                default: return "Проверить обновления";
            }
        }

        public static string Hint(string noticedVersion, bool checking, bool downloading)
        {
            switch (Resolve(noticedVersion, checking, downloading))
            {
                case UpdateMenuAction.Downloading: return "Установка начнётся сама, когда файл скачается";
                case UpdateMenuAction.Checking: return "Это займёт несколько секунд";
                case UpdateMenuAction.Update: return "Доступна новая версия " + noticedVersion;
                default: return "Sylevik проверит, нет ли новой версии";
            }
        }

        /// <summary>The row can be pressed only when it starts something: a check or an update.</summary>
        public static bool Enabled(string noticedVersion, bool checking, bool downloading)
        {
            UpdateMenuAction action = Resolve(noticedVersion, checking, downloading);
            return action == UpdateMenuAction.Check || action == UpdateMenuAction.Update;
        }

        /// <summary>The side menu badge; null hides it (no newer version and nothing downloading).</summary>
        public static string? BadgeText(string noticedVersion, bool downloading)
        {
            if (downloading) return "Обновление скачивается";
            return string.IsNullOrEmpty(noticedVersion) ? null : "Обновить до " + noticedVersion;
        }
    }
}
