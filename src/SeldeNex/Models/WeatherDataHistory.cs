using System;
using System.Collections.Generic;
using System.Linq;

namespace SeldeNex.Models
{
    public class WeatherDataHistory
    {
        private readonly LinkedList<WeatherMeasurement> _measurements;
        private readonly object _lock = new object();
        /// <summary>
        /// Measurements older than this are dropped on each add and each average, so the average
        /// covers at most the last five minutes of UTC clock time.
        /// </summary>
        private readonly TimeSpan _retentionPeriod = TimeSpan.FromMinutes(5);

        public WeatherDataHistory()
        {
            _measurements = new LinkedList<WeatherMeasurement>();
        }

        public void AddMeasurement(double windSpeed, double windDirection)
        {
            lock (_lock)
            {
                var measurement = new WeatherMeasurement(windSpeed, windDirection);
                // New entries always go at the tail with the current time, so the list stays
                // ordered oldest to newest and pruning only needs to look at the head.
                _measurements.AddLast(measurement);
                RemoveOldMeasurements();
            }
        }

        private void RemoveOldMeasurements()
        {
            var cutoffTime = DateTime.UtcNow - _retentionPeriod;
            // Stops at the first entry still inside the window; this relies on timestamps never
            // decreasing along the list.
            while (_measurements.First != null &&
                    _measurements.First.Value.Timestamp < cutoffTime)
            {
                _measurements.RemoveFirst();
            }
        }

        public (double speed, double direction) GetVectorAverageData()
        {
            lock (_lock)
            {
                if (_measurements.Count == 0)
                    return (0, 0);

                // Pruning here as well keeps the average correct when no new reading has arrived
                // for over five minutes; if all entries are stale the result is (0, 0).
                RemoveOldMeasurements();

                if (_measurements.Count == 0)
                    return (0, 0);

                double sumX = 0, sumY = 0;

                // Directions are averaged as vectors, not as plain numbers. For example, 350° and
                // 10° at equal speed average to 0°, not 180°.
                foreach (var measurement in _measurements)
                {
                    // МЕТЕОРОЛОГИЧЕСКОЕ направление: откуда дует ветер (0-360°, 0° = северный)
                    double meteoDirectionRad = (450 - measurement.WindDirection) % 360 * Math.PI / 180.0;
                                                            
                    // Вычисляем u и v компоненты (ось X - вправо, ось Y - вверх)
                    double u = measurement.WindSpeed * Math.Cos(meteoDirectionRad);
                    // Example: 10 m/s at 90° gives (450-90)%360=0 rad, so u=10, v=0.
                    double v = measurement.WindSpeed * Math.Sin(meteoDirectionRad);

                    sumX += u;
                    sumY += v;
                }

                // Средние u и v компоненты
                double avgX = sumX / _measurements.Count;
                // Count is at least 1 here because both empty checks above return early.
                double avgY = sumY / _measurements.Count;

                // Скорость ветра
                double avgSpeed = Math.Sqrt(avgX * avgX + avgY * avgY);
                                
                // Направление ветра в метеонотации (0-360°, 0° = северный, 90° = восточный)
                double avgDirection = CalculateMeteoDirectionFromComponents(avgX, avgY);

                return (avgSpeed, avgDirection);
            }
        }

        /// <summary>
        /// Turns the averaged u/v back into a bearing. It is the inverse of the (450 - dir) mapping
        /// used in the loop.
        /// </summary>
        private double CalculateMeteoDirectionFromComponents(double u, double v)
        {
            // Защита от нулевых значений
            if (Math.Abs(u) < 0.001 && Math.Abs(v) < 0.001)
                return 0;

            // Вычисляем угол от оси X (в градусах)
            double angleFromXAxis = Math.Atan2(v, u) * 180.0 / Math.PI;

            // Преобразуем в метеонотацию: 0° = северный, 90° = восточный
            // В метеонотации: 0° (С), 45° (СВ), 90° (В), 135° (ЮВ), 180° (Ю), 225° (ЮЗ), 270° (З), 315° (СЗ)
            double meteoDirection = (360 - angleFromXAxis + 90) % 360;

            // Atan2 returns -180..180, so 450 - angle is always positive and % 360 keeps it in
            // 0..360. Example: u=0, v=10 gives 90°, then (450-90)%360 = 0°.
            return meteoDirection;
        }

        public string GetDirectionName(double direction)
        {
            var directions = new[] { "С", "ССВ", "СВ", "ВСВ", "В", "ВЮВ", "ЮВ", "ЮЮВ", 
                                   "Ю", "ЮЮЗ", "ЮЗ", "ЗЮЗ", "З", "ЗСЗ", "СЗ", "ССЗ" };
            // Each sector is 22.5° wide and centred on its name. For example, 350° rounds to 16,
            // and % 16 wraps it to 0, which is "С". The input must be non-negative, otherwise the
            // index goes negative.
            var index = (int)Math.Round(direction / 22.5) % 16;
            return directions[index];
        }

        public int GetMeasurementCount()
        {
            lock (_lock)
                return _measurements.Count;
        }

        public IEnumerable<WeatherMeasurement> GetRecentMeasurements(int count)
        {
            lock (_lock)
                return _measurements.TakeLast(count).ToList();
        }
    }

    public class WeatherMeasurement
    {
        public DateTime Timestamp { get; set; }
        public double WindSpeed { get; set; }
        public double WindDirection { get; set; }

        public WeatherMeasurement(double speed, double direction)
        {
            // Uses UTC, which matches the cutoff in RemoveOldMeasurements; the two must use the
            // same clock.
            Timestamp = DateTime.UtcNow;
            WindSpeed = speed;
            WindDirection = NormalizeMeteoDirection(direction);
        }

        private double NormalizeMeteoDirection(double direction)
        {
            // Для метеорологического направления нормализуем 0-360°
            direction %= 360;
            // C# % keeps the sign of the dividend, so -30 % 360 is -30 and is shifted here to 330.
            if (direction < 0) direction += 360;
            return direction;
        }
    }
}
