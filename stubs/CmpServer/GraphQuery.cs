/*
 * The CMP stand-in's GraphQL endpoint: answers a query's PublicImageAsset field over the images.
 * It applies the field's where filter (_and, _or, and eq, in and like, where like takes % as a
 * wildcard and ignores case; on a list value a filter holds when any element matches, and a filter
 * on the fields of a missing object holds for nothing), then skip and limit, and gives each item
 * the fields that the query selects.
 */
using System.Text.RegularExpressions;
using GraphQLParser.AST;

public static class GraphQuery
{
    public class QueryException(string message) : Exception(message);

    public static Dictionary<string, object?> Run(string query, List<Dictionary<string, object?>> images)
    {
        var document = GraphQLParser.Parser.Parse(query);
        // Only the first operation in the document runs. A GraphQL server would instead select one
        // by operationName when the document holds several.
        var operation = document.Definitions.OfType<GraphQLOperationDefinition>().FirstOrDefault() ?? throw new QueryException("No operation.");
        var result = new Dictionary<string, object?>();

        // Only plain field selections are read, so fields requested through fragments or inline
        // fragments are dropped, unlike GraphQL. A variable used as an argument value ends in
        // QueryException from Value.
        foreach (var field in operation.SelectionSet.Selections.OfType<GraphQLField>())
        {
            if (field.Name.StringValue != "PublicImageAsset")
                throw new QueryException($"Unknown field '{field.Name.StringValue}'.");

            var where = Value(field.Arguments?.ValueFor("where")) as Dictionary<string, object?>;
            var skip = Convert.ToInt32(Value(field.Arguments?.ValueFor("skip")) ?? 0L);
            var limit = Convert.ToInt32(Value(field.Arguments?.ValueFor("limit")) ?? 20L);
            var items = images.Where(image => where == null || Matches(image, where)).Skip(skip).Take(limit).Cast<object?>().ToList();
            result[field.Name.StringValue] = Project(new Dictionary<string, object?> { ["items"] = items }, field.SelectionSet);
        }

        return result;
    }

    private static object? Value(GraphQLValue? value) => value switch
    {
        null or GraphQLNullValue => null,
        GraphQLStringValue text => text.Value.ToString(),
        GraphQLIntValue number => long.Parse(number.Value.ToString()),
        GraphQLBooleanValue boolean => boolean.BoolValue,
        GraphQLEnumValue enumValue => enumValue.Name.StringValue,
        GraphQLListValue list => list.Values?.Select(Value).ToList() ?? new List<object?>(),
        GraphQLObjectValue obj => obj.Fields?.ToDictionary(f => f.Name.StringValue, f => Value(f.Value)) ?? new Dictionary<string, object?>(),
        _ => throw new QueryException($"Unsupported value {value.Kind}.")
    };

    private static bool Matches(Dictionary<string, object?> item, Dictionary<string, object?> filter) => filter.All(condition => condition.Key switch
    {
        "_and" => Filters(condition.Value).All(part => Matches(item, part)),
        "_or" => Filters(condition.Value).Any(part => Matches(item, part)),
        _ => item.TryGetValue(condition.Key, out var value)
            ? MatchesValue(value, condition.Value as Dictionary<string, object?> ?? throw new QueryException($"Filter on '{condition.Key}' must be an object."))
            : throw new QueryException($"Unknown field '{condition.Key}'.")
    });

    private static IEnumerable<Dictionary<string, object?>> Filters(object? value) =>
        (value as List<object?> ?? throw new QueryException("_and and _or take a list.")).OfType<Dictionary<string, object?>>();

    private static bool MatchesValue(object? value, Dictionary<string, object?> filter) => value switch
    {
        List<object?> list => list.Any(element => MatchesValue(element, filter)),
        Dictionary<string, object?> nested => Matches(nested, filter),
        null when filter.Values.Any(condition => condition is Dictionary<string, object?>) => false,
        _ => filter.All(condition => condition.Key switch
        {
            "eq" => Equals(value, condition.Value),
            "in" => (condition.Value as List<object?> ?? throw new QueryException("in takes a list.")).Contains(value),
            "like" => value is string text && condition.Value is string pattern
                && Regex.IsMatch(text, "^" + string.Join(".*", pattern.Split('%').Select(Regex.Escape)) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline),
            _ => throw new QueryException($"Unknown operator '{condition.Key}'.")
        })
    };

    private static object? Project(object? value, GraphQLSelectionSet? selectionSet) => value switch
    {
        _ when selectionSet == null => value,
        List<object?> list => list.Select(element => Project(element, selectionSet)).ToList(),
        Dictionary<string, object?> obj => selectionSet.Selections.OfType<GraphQLField>().ToDictionary(
            field => field.Name.StringValue,
            field => Project(obj.TryGetValue(field.Name.StringValue, out var fieldValue) ? fieldValue : throw new QueryException($"Unknown field '{field.Name.StringValue}'."), field.SelectionSet)),
        _ => value
    };
}
