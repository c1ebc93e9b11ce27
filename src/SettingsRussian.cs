// the Russian words of what the shared settings window shows: categories, sections, keys and choices
using System.Collections.Generic;

namespace ValheimFrameGen
{
    /// <summary>
    /// A single static table with no logic, built once when the class is first touched.
    /// </summary>
    internal static class SettingsRussian
    {
        /// <summary>
        /// Keyed by the exact English text with the default ordinal, case-sensitive comparer, so
        /// "off" finds nothing where "Off" does; the indexer throws KeyNotFoundException for text
        /// not listed, while TryGetValue gives false. The entries use the indexer form, so a key
        /// written twice keeps its last value instead of throwing as Add would. The first entry
        /// maps to itself because it reads the same in both languages.
        /// </summary>
        internal static readonly Dictionary<string, string> Words = new Dictionary<string, string>
        {
            ["1 - DLSS / FSR"] = "1 - DLSS / FSR",
            ["Latency"] = "Задержка",
            ["Super Resolution"] = "Масштабирование",
            ["Upscaling technology"] = "Технология масштабирования",
            ["Model preset"] = "Модель",
            ["Frame Generation"] = "Генерация кадров",
            ["Frame Generation technology"] = "Технология генерации кадров",
            ["Low Latency"] = "Низкая задержка",
            ["Frame limit"] = "Ограничение кадров",
            ["Overlay key"] = "Клавиша оверлея",
            ["Overlay position"] = "Положение оверлея",
            ["Overlay color"] = "Цвет оверлея",
            ["Off"] = "Выкл",
            ["On"] = "Вкл",
            ["On + Boost"] = "Вкл + ускорение",
            ["Auto"] = "Авто",
            ["Quality"] = "Качество",
            ["Balanced"] = "Баланс",
            ["Performance"] = "Производительность",
            ["Ultra Performance"] = "Максимальная производительность",
            ["Default"] = "По умолчанию",
            ["AMD FSR (async)"] = "AMD FSR (асинхронно)",
            ["Top left"] = "Слева вверху",
            ["Top"] = "Вверху",
            ["Top right"] = "Справа вверху",
            ["Bottom left"] = "Слева внизу",
            ["Bottom"] = "Внизу",
            ["Bottom right"] = "Справа внизу",
        };
    }
}
