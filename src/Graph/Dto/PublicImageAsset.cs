/*
 * Wraps the list of image items; null Items makes the search return empty.
 */
using System.Collections.Generic;

namespace AdaptiveImages.CMP.Graph.Dto
{
	internal class PublicImageAsset
	{
		public List<ImageAsset> Items { get; set; }
	}
}
