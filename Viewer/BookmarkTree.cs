using System.Collections.Generic;
using ceTe.BelleTor.Viewer;

/// <summary>
/// The outline behind the bookmarks panel, laid out as the rows the panel lists: the children of
/// expanded bookmarks only, each row knowing its depth.
/// </summary>
internal class BookmarkTree {
    // Fields
    private BookmarkList roots;

    // Methods
    internal BookmarkTree(BookmarkList roots) {
        this.roots = roots;
    }

    internal Bookmark[] Rows() {
        List<Bookmark> rows = new List<Bookmark>();
        AddRows(rows, this.roots, 0);
        return rows.ToArray();
    }

    internal void ExpandAll(bool expanded) {
        SetExpanded(this.roots, expanded);
    }

    private static void AddRows(List<Bookmark> rows, BookmarkList list, int level) {
        foreach (Bookmark bookmark in list) {
            bookmark.Level = level;
            rows.Add(bookmark);
            if (bookmark.Expanded) {
                AddRows(rows, bookmark.ChildBookmarks, level + 1);
            }
        }
    }

    private static void SetExpanded(BookmarkList list, bool expanded) {
        foreach (Bookmark bookmark in list) {
            bookmark.Expanded = expanded;
            SetExpanded(bookmark.ChildBookmarks, expanded);
        }
    }
}
