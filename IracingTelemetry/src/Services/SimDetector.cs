using System.Collections.Generic;
using System.Diagnostics;

namespace IracingTelemetry.Services
{
    /// <summary>
    /// Выбор и определение активного симулятора (iRacing / Le Mans Ultimate) — чтобы не менять
    /// исходник под вторую игру, а переключить источник телеметрии настройкой.
    /// </summary>
    public enum SimChoice { Auto = 0, IRacing = 1, LeMansUltimate = 2 }

    public enum SimId { IRacing, LeMansUltimate }

    public sealed class SimDetector
    {
        /// <summary>Имена процессов для опознавания запущенного симулятора.</summary>
        private static readonly string[] IRacingProcs = { "iRacingSim64DX11", "iRacingSim64", "iRacingUI" };
        private static readonly string[] LmuProcs = { "Le Mans Ultimate" };

        public static string ChoiceToString(SimChoice c) => c switch
        {
            SimChoice.IRacing => "iracing",
            SimChoice.LeMansUltimate => "lmu",
            _ => "auto"
        };

        /// <summary>
        /// Case and surrounding spaces are ignored; null, empty or unknown text gives Auto.
        /// </summary>
        public static SimChoice ParseChoice(string? s) => (s ?? "auto").Trim().ToLowerInvariant() switch
        {
            "iracing" => SimChoice.IRacing,
            "lmu" or "lemansultimate" or "le mans ultimate" => SimChoice.LeMansUltimate,
            _ => SimChoice.Auto
        };

        public static string Name(SimId s) => s == SimId.IRacing ? "iRacing" : "Le Mans Ultimate";

        /// <summary>Какие из симуляторов сейчас запущены.</summary>
        public List<SimId> DetectRunning()
        {
            var list = new List<SimId>();
            if (AnyProcess(IRacingProcs)) list.Add(SimId.IRacing);
            if (AnyProcess(LmuProcs)) list.Add(SimId.LeMansUltimate);
            return list;
        }

        /// <summary>
        /// Выбирает симулятор: явный выбор возвращается как есть; в режиме Auto — по запущенному
        /// процессу, по умолчанию — iRacing. Если запущены оба: ambiguous = true.
        /// </summary>
        public SimId Resolve(SimChoice choice, out List<SimId> running, out bool ambiguous)
        {
            running = DetectRunning();
            ambiguous = false;

            switch (choice)
            {
                case SimChoice.IRacing: return SimId.IRacing;
                case SimChoice.LeMansUltimate: return SimId.LeMansUltimate;
                default:
                    // Exactly one running simulator wins in Auto mode.
                    if (running.Count == 1) return running[0];
                    if (running.Count > 1)
                    {
                        ambiguous = true;
                        // DetectRunning adds iRacing first, so with both running, index 0 is
                        // iRacing.
                        return running[0]; // приоритет iRacing (первый в списке)
                    }
                    return SimId.IRacing; // симулятор не выбран и не запущен — iRacing по умолчанию
            }
        }

        private static bool AnyProcess(string[] names)
        {
            foreach (var n in names)
            {
                // A process name that can't be queried is treated as not running, rather than
                // failing detection.
                try { if (Process.GetProcessesByName(n).Length > 0) return true; }
                catch { /* нет доступа — пропускаем */ }
            }
            return false;
        }
    }
}
