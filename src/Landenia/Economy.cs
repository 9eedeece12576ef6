namespace Landenia
{
    public class Economy
    {
        public event System.Action<double> MoneyChanged;
        public event System.Action<double> MoneyReceived;
        public event System.Action<double> MoneySpent;

        private double _money;

        public double Money => _money;

        public Economy(double startingMoney)
        {
            _money = System.Math.Max(startingMoney, 0d);
        }

        /// <summary>
        /// Callers check the balance first (CanRepair, CanPlace, hiring); a payment larger than
        /// the balance is refused.
        /// </summary>
        public bool Pay(double amount)
        {
            if (amount <= 0d) return amount == 0d;
            if (amount > _money) return false;

            _money -= amount;
            // MoneyChanged carries the new balance. MoneySpent carries the amount paid.
            MoneyChanged?.Invoke(_money);
            MoneySpent?.Invoke(amount);
            return true;
        }

        public void Receive(double amount)
        {
            if (amount <= 0d) return;

            _money += amount;
            MoneyChanged?.Invoke(_money);
            MoneyReceived?.Invoke(amount);
        }

        public void Restore(double money)
        {
            // Sets the balance directly and raises no received or spent event.
            _money = System.Math.Max(money, 0d);
            MoneyChanged?.Invoke(_money);
        }
    }
}
