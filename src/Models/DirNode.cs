using System.Collections.ObjectModel;

namespace RelayTerm.Models;

/// <summary>A folder in a directory tree. Its children load when it first expands.</summary>
public sealed class DirNode : Bindable
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public ObservableCollection<DirNode> Children { get; } = [];
    /// <summary>The stand-in child that lets an unloaded folder show that it can expand.</summary>
    public bool IsPlaceholder { get; set; }
    public bool Loaded { get; set; }
    /// <summary>A list request for this folder is outstanding.</summary>
    public bool LoadRequested { get; set; }
    public bool OccupiedByOthers { get; set => Set(ref field, value); }

    public static DirNode WithPlaceholder(string name, string path)
    {
        var node = new DirNode { Name = name, Path = path };
        node.Children.Add(new DirNode { IsPlaceholder = true });
        return node;
    }

    public void SetChildren(IEnumerable<DirNode> nodes)
    {
        Children.Clear();
        foreach (var node in nodes) Children.Add(node);
        Loaded = true;
    }
}
