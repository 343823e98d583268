namespace IracingTelemetry.Services
{
    /// <summary>
    /// Контекст активного симулятора: на какую папку профилей смотреть и как называть
    /// симулятор в логах. Выставляется при выборе источника телеметрии.
    /// </summary>
    public static class SimContext
    {
        /// <summary>
        /// Defaults to iRacing until Set is called.
        /// </summary>
        public static string Current { get; private set; } = SimDetector.ChoiceToString(SimChoice.IRacing);

        /// <summary>Человекочитаемое имя активного симулятора (для логов и диалогов).</summary>
        public static string Name { get; private set; } = "iRacing";

        public static void Set(SimId sim)
        {
            // Any SimId other than IRacing maps to the LMU choice string.
            Current = SimDetector.ChoiceToString(sim == SimId.IRacing ? SimChoice.IRacing : SimChoice.LeMansUltimate);
            Name = SimDetector.Name(sim);
        }
    }
}
