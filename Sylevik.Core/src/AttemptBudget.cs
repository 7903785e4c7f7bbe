namespace Sylevik.Core
{
    /// <summary>
    /// Бюджет времени попытки: один абсолютный потолок на всю цепочку ступеней.
    /// </summary>
    public static class AttemptBudget
    {
        /// <summary>Абсолютный потолок попытки.</summary>
        public const int CeilingMs = 180000;

        /// <summary>Запас времени на полную ступень второго круга.</summary>
        public const int FullStepReserveMs = 35000;

        /// <summary>
        /// Следующий шаг круга: неопробованный узел — пока не вышел потолок; круг замкнулся,
        /// но есть второй круг — пока остаётся запас на полную ступень; иначе стоп.
        /// </summary>
        public static FailoverStep DecideStep(int elapsedMs, bool hasUntried, bool hasSecondPass)
        {
            // Untried nodes continue only while under 180000 ms. At exactly 180000 the circle
            // stops.
            if (hasUntried)
                return elapsedMs < CeilingMs ? FailoverStep.NextNode : FailoverStep.Stop;
            // The second pass needs elapsed at most 145000 ms (180000 − 35000). At 150000 with
            // only second-pass nodes left, the circle stops.
            if (hasSecondPass && elapsedMs <= CeilingMs - FullStepReserveMs)
                return FailoverStep.SecondPass;
            return FailoverStep.Stop;
        }

        /// <summary>Хватает ли времени на повтор того же узла по новому адресу.</summary>
        public static bool MayRetryNewAddress(int elapsedMs)
        {
            // Uses the same 145000 ms limit as the second pass.
            return elapsedMs <= CeilingMs - FullStepReserveMs;
        }
    }

    /// <summary>
    /// Причина остановки круга: все узлы пройдены (circle) или кончилось время (budget).
    /// </summary>
    public static class FailoverStopReasons
    {
        public const string Circle = "circle";
        public const string Budget = "budget";

        public static string Of(bool hasUntried)
        {
            // Stopping while untried nodes remain means time ran out, not that the circle was
            // finished.
            return hasUntried ? Budget : Circle;
        }
    }
}
