namespace Service.Domain
{
    class ConversionOptions
    {
        /// <summary>
        /// Copying to group state is on unless a caller turns it off.
        /// </summary>
        public ConversionOptions()
        {
            this.MustCopyToGroupState = true;
        }

        /// <summary>
        /// Copies every property one by one. A property added to this class must be added here too,
        /// or copies silently get its default.
        /// </summary>
        public ConversionOptions(ConversionOptions src)
        {
            SourceExtension = src.SourceExtension;
            TargetExtension = src.TargetExtension;
            IntermediateExtension = src.IntermediateExtension;
            OnlyInitialPages = src.OnlyInitialPages;
            FirstPage = src.FirstPage;
            LastPage = src.LastPage;
            StopTime = src.StopTime;
            MustCopyToGroupState = src.MustCopyToGroupState;
        }
        // We need it in case first page is displayed only and not all pages are pre-cached so we need to write to a thread-safe folder
        public bool MustCopyToGroupState { get; set; }
        public string SourceExtension { get; set; }
        public string TargetExtension { get; set; }
        public string IntermediateExtension { get; set; }
        public bool OnlyInitialPages { get; set; }
        public int FirstPage { get; set; }
        public int LastPage { get; set; }
        public long StopTime { get; set; }
    }
}
