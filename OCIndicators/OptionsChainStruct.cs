namespace OCIndicators
{
    /// <summary>
    /// The quotes of the call and the put at one strike of one expiration.
    /// </summary>
    public struct OptionsChainStruct
    {
        internal double Strike;
        internal double PutBid;
        internal double PutAsk;
        internal double CallBid;
        internal double CallAsk;

        public void SetStrike(double strike) { Strike = strike; }
        public void SetPutBid(double bid) { PutBid = bid; }
        public void SetPutAsk(double ask) { PutAsk = ask; }
        public void SetCallBid(double bid) { CallBid = bid; }
        public void SetCallAsk(double ask) { CallAsk = ask; }
    }
}
