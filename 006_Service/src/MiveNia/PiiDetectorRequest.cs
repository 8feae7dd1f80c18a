namespace MiveNia
{
    public class PiiDetectorRequest
    {
        public PiiDetectorRequest()
        {
            // seeds... if any fail to deserialize these improperlly appear blank versus blowing
            input = new PiiDetectorRequestInput();
        }
        public PiiDetectorRequestInput input { get; set; }
        /// <summary>
        /// minSecondsAvailable is zero when it is not set or is missing from the JSON.
        /// </summary>
        public int minSecondsAvailable { get; set; }

    }
    public class PiiDetectorRequestInput
    {
        public string contextId { get; set; }
    }
}
