/*
 * Stand-in for the CMS's content model, store and events (EPiServer, EPiServer.Core,
 * EPiServer.DataAbstraction); not the real CMS. Content lives in memory: each publish saves a new
 * version and raises PublishedContent, and a delete raises DeletingContent before the item and its
 * versions are removed.
 */
using System.Globalization;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace EPiServer.Core
{
    /// <summary>A content item's ID and, for one stored version, its WorkID.</summary>
    public record ContentReference(int ID, int WorkID = 0)
    {
        public ContentReference ToReferenceWithoutVersion() => this with { WorkID = 0 };

        public static bool IsNullOrEmpty(ContentReference? reference) => reference == null || reference.ID == 0;
    }

    public interface IContent
    {
        string Name { get; set; }
        ContentReference ContentLink { get; set; }
        /// <summary>The item's property values by property name.</summary>
        IDictionary<string, object?> Property { get; }
    }

    public interface ILocalizable
    {
        CultureInfo Language { get; }
    }

    /// <summary>A page or block of any type: its properties are the values in Property.</summary>
    public class BasicContent : IContent, ILocalizable
    {
        public string Name { get; set; } = "";
        public ContentReference ContentLink { get; set; } = new(0);
        public CultureInfo Language { get; set; } = CultureInfo.GetCultureInfo("en");
        public IDictionary<string, object?> Property { get; } = new Dictionary<string, object?>();
    }

    public enum VersionStatus
    {
        Published
    }
}

namespace EPiServer.DataAbstraction
{
    public record ContentVersion(ContentReference ContentLink);

    public record StatusTransition(VersionStatus NextStatus);

    public interface IContentVersionRepository
    {
        IEnumerable<ContentVersion> List(ContentReference contentLink);
    }
}

namespace EPiServer
{
    public class ContentEventArgs(ContentReference contentLink, IContent? content) : EventArgs
    {
        public ContentReference ContentLink { get; } = contentLink;
        public IContent? Content { get; } = content;
    }

    public class SaveContentEventArgs(ContentReference contentLink, IContent content, StatusTransition transition) : ContentEventArgs(contentLink, content)
    {
        public StatusTransition Transition { get; } = transition;
    }

    public class DeleteContentEventArgs(ContentReference contentLink, IContent? content, IEnumerable<ContentReference> deletedDescendents) : ContentEventArgs(contentLink, content)
    {
        public IEnumerable<ContentReference> DeletedDescendents { get; } = deletedDescendents;
    }

    public interface IContentLoader
    {
        T Get<T>(ContentReference contentLink) where T : IContent;
        bool TryGet<T>(ContentReference contentLink, out T content) where T : IContent;
    }

    public interface IContentEvents
    {
        event EventHandler<ContentEventArgs> PublishedContent;
        event EventHandler<DeleteContentEventArgs> DeletingContent;
    }

    /// <summary>
    /// Keeps every version of every item. A reference without a WorkID loads the latest version.
    /// </summary>
    public class ContentStore : IContentLoader, IContentVersionRepository, IContentEvents
    {
        private readonly List<IContent> _versions = new();

        public event EventHandler<ContentEventArgs>? PublishedContent;
        public event EventHandler<DeleteContentEventArgs>? DeletingContent;

        public T Get<T>(ContentReference contentLink) where T : IContent =>
            TryGet<T>(contentLink, out var content) ? content : throw new KeyNotFoundException($"Content {contentLink} not found.");

        public bool TryGet<T>(ContentReference contentLink, out T content) where T : IContent
        {
            lock (_versions)
            {
                var found = _versions.LastOrDefault(version => contentLink.WorkID == 0
                    ? version.ContentLink.ID == contentLink.ID
                    : version.ContentLink == contentLink);
                content = found is T typed ? typed : default!;
                return found is T;
            }
        }

        public IEnumerable<ContentVersion> List(ContentReference contentLink)
        {
            lock (_versions)
            {
                return _versions.Where(version => version.ContentLink.ID == contentLink.ID)
                    .Select(version => new ContentVersion(version.ContentLink)).ToList();
            }
        }

        /// <summary>Saves the content as the newest version of its ID and raises PublishedContent.</summary>
        public ContentReference Publish(IContent content)
        {
            lock (_versions)
            {
                content.ContentLink = new ContentReference(content.ContentLink.ID, List(content.ContentLink).Count() + 1);
                _versions.Add(content);
            }

            PublishedContent?.Invoke(this, new SaveContentEventArgs(content.ContentLink, content, new StatusTransition(VersionStatus.Published)));
            return content.ContentLink;
        }

        /// <summary>Raises DeletingContent for the latest version, then removes all versions.</summary>
        public void Delete(ContentReference contentLink)
        {
            var reference = contentLink.ToReferenceWithoutVersion();
            var content = Get<IContent>(reference);
            DeletingContent?.Invoke(this, new DeleteContentEventArgs(reference, content, []));

            lock (_versions)
            {
                _versions.RemoveAll(version => version.ContentLink.ID == reference.ID);
            }
        }
    }
}
