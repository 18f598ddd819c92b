/*
 * One image item from the search response; Width and Height arrive as strings, which the search
 * parses to integers.
 */
using System.Collections.Generic;

namespace AdaptiveImages.CMP.Graph.Dto
{
	internal class ImageAsset
	{
		public string Id { get; set; }
		public string Title { get; set; }
		public string MimeType { get; set; }
		public List<TagObject> Tags { get; set; }
		public string Width { get; set; }
		public string Height { get; set; }
		public string Url { get; set; }
		public string AltText { get; set; }
	}
}
