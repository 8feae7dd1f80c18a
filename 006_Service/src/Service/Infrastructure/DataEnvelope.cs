namespace Service.Infrastructure
{
    // The {"data": ...} envelope of the requests to the back-end services.
    class DataEnvelope<T>
    {
        public DataEnvelope(T data)
        {
            this.data = data;
        }

        /// <summary>
        /// The lower-case property name is what gives the serialized JSON its "data" key.
        /// </summary>
        public T data { get; set; }
    }
}
