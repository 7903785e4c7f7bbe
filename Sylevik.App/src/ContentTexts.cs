using System.Collections.Generic;

namespace Sylevik.App
{
    // Built-in step texts of the phone install page.
    internal static class ContentTexts
    {
        internal static List<string> AndroidSteps()
        {
            return new List<string>
            {
                "Наведите камеру телефона на QR-код или откройте sylevik.example в браузере телефона.",
                "Скачайте приложение Sylevik для Android и установите его. Если телефон спросит, разрешите установку из браузера.",
                "Откройте приложение и войдите тем же e-mail, что и здесь, — подписка подтянется сама.",
            };
        }

        // needsEmail: the account has no e-mail yet, and the personal cabinet needs one.
        internal static List<string> IphoneSteps(bool needsEmail)
        {
            List<string> steps = new List<string>();
            if (needsEmail)
                steps.Add("Сначала привяжите e-mail в разделе «Профиль» — по нему вы войдёте в личный кабинет.");
            steps.Add("Наведите камеру iPhone на QR-код, чтобы открыть личный кабинет sylevik.example/lk.");
            steps.Add("Войдите тем же e-mail и установите приложение по ссылке из кабинета.");
            steps.Add("Нажмите «Добавить подписку» — приложение получит её одной кнопкой.");
            return steps;
        }
    }
}
