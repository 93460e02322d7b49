/*
 * Builds named tree nodes: the base node holds a required name and a title, and the generic node
 * adds a list of child nodes of one node type addressed by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.Contracts;

namespace quanelin.Core3.Web.MapResources
{
    public class Treenode
    {
        string title;
        string name;

        public string Title
        {
            get { return title; }
        }
        public string Name
        {
            get { return name; }
        }

        public Treenode(string name, string title = null)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("Name cannot be null or empty", "name");
            // Only a null title falls back to the name; an empty title stays empty.
            this.title = title ?? name;
            this.name = name;
        }
    }

    public class Treenode<TNodes> : Treenode where TNodes:Treenode
    {
        List<TNodes> nodes;

        public List<TNodes> Nodes
        {
            get { return nodes; }
        }

        public Treenode(string name, string title = null) : base(name, title)
        {
            nodes = new List<TNodes>();
        }

        /// <summary>
        /// Get returns the first child with that name or null; set replaces the first such child in
        /// place or appends when none exists. Nodes is exposed directly, so adding through it skips
        /// this name lookup.
        /// </summary>
        public TNodes this[string nodename]
        {
            get
            {
                return Nodes.Where(n=>n.Name==nodename).FirstOrDefault();
            }
            set
            {
                int i = nodes.FindIndex(n => n.Name == nodename);
                if(i>-1)
                    nodes[i] = value;
                else
                    nodes.Add(value);
            }
        }
    }
}
