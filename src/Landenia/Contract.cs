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
            Reward = reward;
            Penalty = penalty;
            State = ContractState.Offered;
            RemainingTime = offerLifetime;
        }

        /// <summary>
        /// ContractSystem ticks only open contracts (Offered, Active).
        /// </summary>
        public void Tick(double dt)
        {
            RemainingTime = System.Math.Max(0d, RemainingTime - dt);
        }

        /// <summary>
        /// Turns the offer into an active contract whose timer restarts with the duration.
        /// </summary>
        public void Activate(double duration)
        {
            State = ContractState.Active;
            RemainingTime = duration;
        }

        public void MarkDelivered() => State = ContractState.Delivered;

        public void MarkFailed() => State = ContractState.Failed;

        public void MarkExpired() => State = ContractState.Expired;
    }
}
