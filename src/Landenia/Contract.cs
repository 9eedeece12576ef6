namespace Landenia
{
    /// <summary>
    /// One client's request for one monster. It starts as an offer whose remaining time is the
    /// offer lifetime; once accepted the timer restarts with the contract duration.
    /// </summary>
    public class Contract
    {
        public Client Client { get; }
        public MonsterData Monster { get; }
        public double Reward { get; }
        public double Penalty { get; }
        public ContractState State { get; private set; }

        /// <summary>
        /// Game seconds left: until the offer expires while Offered, until the contract fails
        /// while Active. Never below zero.
        /// </summary>
        public double RemainingTime { get; private set; }

        public bool IsTimeUp => RemainingTime <= 0d;

        public Contract(Client client, MonsterData monster, double reward, double penalty, double offerLifetime)
        {
            Client = client;
            Monster = monster;
            Reward = System.Math.Max(0d, reward);
            Penalty = System.Math.Max(0d, penalty);
            State = ContractState.Offered;
            RemainingTime = System.Math.Max(0d, offerLifetime);
        }

        /// <summary>
        /// Counts the timer down; only open states (Offered, Active) tick.
        /// </summary>
        public void Tick(double dt)
        {
            if (dt <= 0d || (State != ContractState.Offered && State != ContractState.Active))
            {
                return;
            }

            RemainingTime = System.Math.Max(0d, RemainingTime - dt);
        }

        public bool TryActivate(double duration)
        {
            if (State != ContractState.Offered)
            {
                return false;
            }

            State = ContractState.Active;
            RemainingTime = System.Math.Max(0d, duration);
            return true;
        }

        public void MarkDelivered()
        {
            State = ContractState.Delivered;
        }

        public void MarkFailed()
        {
            State = ContractState.Failed;
            RemainingTime = 0d;
        }

        public void MarkExpired()
        {
            State = ContractState.Expired;
            RemainingTime = 0d;
        }
    }
}
