/*
 * One node of the folder tree built by CmpClient. A null subfolder list becomes an empty Children
 * array, so a newly constructed folder has non-null children.
 */
namespace AdaptiveImages.CMP
{
    internal class CmpFolder
    {
        public CmpFolder(string id, string name, IEnumerable<CmpFolder>? subfolders = null) 
        {
            Id = id;
            Name = name;
            Children = subfolders?.ToArray() ?? [];
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public CmpFolder[] Children { get; set; }
    }
}
