/*
 * Turns the current TimeOfDay progress into a 24-hour HH:MM string, with progress 0 read as 06:00.
 * It gives --:-- when no TimeOfDay exists, during the ship phase, or for negative minutes, and
 * 00:00 from 24 hours on.
 */
namespace TelviVia.ShipSystems
{
    public static class ShipClock24h
    {
        public const string UnavailableText = "--:--";

        private const float MinutesPerHour = 60f;
        private const int DayStartMinutes = 6 * 60;

        public static string GetShipTime24h()
        {
            TimeOfDay timeOfDay = TimeOfDay.Instance;
            if (timeOfDay == null)
            {
                return UnavailableText;
            }

            StartOfRound startOfRound = StartOfRound.Instance;
            if (startOfRound != null && startOfRound.inShipPhase)
            {
                return UnavailableText;
            }

            float totalDayMinutes = MinutesPerHour * timeOfDay.numberOfHours;
            // Example: 18 hours with progress 0.5 give 540 minutes, plus 360 makes 900, shown as
            // 15:00.
            int shiftedMinutes = (int)(timeOfDay.normalizedTimeOfDay * totalDayMinutes) + DayStartMinutes;
            if (shiftedMinutes < 0)
            {
                return UnavailableText;
            }

            int hours = shiftedMinutes / 60;
            int minutes = shiftedMinutes % 60;
            if (hours >= 24)
            {
                return "00:00";
            }

            return string.Format("{0:00}:{1:00}", hours, minutes);
        }
    }
}
