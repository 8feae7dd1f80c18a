namespace Service.Infrastructure
{
    // The {"data": ...} envelope of the requests to the back-end services.
    class d<T>
    {
        public d(T data)
        {
            this.data = data;
        }

        public T data { get; set; }
    }
}
