/*
 * A tag attached to an image; the search keeps only its name.
 */
namespace AdaptiveImages.CMP.Graph.Dto
{
	internal class TagObject
	{
		public string Name { get; set; }
	}
}
