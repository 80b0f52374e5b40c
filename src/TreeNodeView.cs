/*
 * Tree node holding display text and a list of child nodes of the same type.
 */
using System.Collections.Generic;

public class TreeNodeView
{
    public string Text { get; set; }

    public List<TreeNodeView> Nodes { get; set; }
}
