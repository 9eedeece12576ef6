/*
 * Keeps a prestige point total that never goes below zero and raises events when it changes. Gain
 * and Lose ignore amounts of zero or less. Lose caps the loss at the points held; for example,
 * holding 3 and losing 5 leaves 0, fires PointsChanged(0), then PointsLost(3). Gain fires
 * PointsChanged with the new total before PointsGained with the amount. Restore sets the total
 * directly and fires only PointsChanged.
 */
namespace Landenia
{
    public class Prestige
    {
        public event System.Action<int> PointsChanged;
        public event System.Action<int> PointsGained;
        public event System.Action<int> PointsLost;

        private int _prestigePoints;

        public int Points => _prestigePoints;

        public Prestige(int prestigePoints)
        {
            _prestigePoints = System.Math.Max(prestigePoints, 0);
        }

        public void Gain(int prestigePoints)
        {
            if (prestigePoints <= 0) return;

            _prestigePoints += prestigePoints;
            PointsChanged?.Invoke(_prestigePoints);
            PointsGained?.Invoke(prestigePoints);
        }

        public void Lose(int prestigePoints)
        {
            if (prestigePoints <= 0) return;
            if (_prestigePoints <= 0) return;

            int prevPoints = _prestigePoints;
            _prestigePoints -= prestigePoints;
            if (_prestigePoints < 0) _prestigePoints = 0;
            PointsChanged?.Invoke(_prestigePoints);
            int actualLost = prevPoints - _prestigePoints;
            if (actualLost > 0) PointsLost?.Invoke(actualLost);
        }

        public void Restore(int prestigePoints)
        {
            _prestigePoints = System.Math.Max(prestigePoints, 0);
            PointsChanged?.Invoke(_prestigePoints);
        }
    }
}
