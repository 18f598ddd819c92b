namespace AdaptiveImages.CMP
{
    internal class CmpAsset
    {
        public string? Id {  get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Copyright { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Filesize { get; set; }
        public IEnumerable<string>? Tags { get; set; }
        public string? Url { get; set; }
        public string? Thumbnail { get; set; }
        public string? FileExtension { get; set; }
        public string? MimeType { get; set; }
    }
}
