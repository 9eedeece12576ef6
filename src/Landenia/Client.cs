namespace Landenia
{
    /// <summary>
    /// Runtime state of one client from <see cref="ClientData"/>: the countdown until the client may
    /// post its next offer. The data asset is shared; this object belongs to one ContractSystem.
    /// </summary>
    public class Client
    {
        public ClientData Data { get; }

        /// <summary>
        /// Game seconds left before the next offer; zero or less means an offer may be posted now,
        /// so a new client offers on the first tick.
        /// </summary>
        private double _cooldownRemaining;

        public bool IsReadyToOffer => _cooldownRemaining <= 0d;

        public Client(ClientData data)
        {
            Data = data;
        }

        public void Tick(double dt)
        {
            _cooldownRemaining -= dt;
        }

        /// <summary>
        /// Called when an offer is posted; a negative cooldown in the data counts as none.
        /// </summary>
        public void StartCooldown()
        {
            _cooldownRemaining = Data.OfferCooldownSeconds;
        }
    }
}
