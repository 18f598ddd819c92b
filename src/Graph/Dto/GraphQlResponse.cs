/*
 * Top level of the GraphQL search response, deserialized case-insensitively.
 */
namespace AdaptiveImages.CMP.Graph.Dto
{
    internal class GraphQlResponse
    {
        public GraphQlData Data { get; set; }
    }
}
