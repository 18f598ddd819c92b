/*
 * Data part of a search response, holding the image asset listing.
 */
namespace AdaptiveImages.CMP.Graph.Dto
{
	internal class GraphQlData
	{
		public PublicImageAsset PublicImageAsset { get; set; }
	}
}
