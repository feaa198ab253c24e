/*
 * A generic tree node whose children are added only through AddChild, which also sets the parent
 * link; Children is a read-only view of the internal list. Traverse visits nodes depth-first, each
 * parent before its children, and Sort orders every level recursively by comparing the nodes'
 * data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Evvitor.Base.WebUtilities.DataStructures
{
    public class Tree<T>
    {
        private readonly List<Tree<T>> _children;

        public Tree(T data)
        {
            Data = data;
            Parent = null;
            Children = new ReadOnlyCollection<Tree<T>>(_children = new List<Tree<T>>());
        }
        public T Data { get; private set; }
        public ReadOnlyCollection<Tree<T>> Children { get; private set; }
        public Tree<T> Parent { get; private set;}

        public static void Traverse(Tree<T> node, TreeVisitor<T> visitor)
        {
            if(node == null || visitor == null) return;

            visitor(node.Data);
            foreach (var child in node.Children)
            {
                Traverse(child, visitor);
            }
        }
        public Tree<T> AddChild(T data)
        {
            // Creating the child with the node's runtime type keeps subclasses such as
            // Hierarchy<T> consistent; that type needs a public constructor taking a single T.
            var child = (Tree<T>)Activator.CreateInstance(GetType(), new object[] { data });
            child.Parent = this;
            _children.Add(child);
            return child;
        }
        public void Sort(Comparison<T> comparison)
        {
            if(comparison != null)
            {
                // List.Sort is not stable, so children with equal data may change order; a null
                // comparison leaves this level as it is but still recurses into the children.
                _children.Sort((left, right) => comparison(left.Data, right.Data));
            }

            foreach(Tree<T> child in Children)
            {
                child.Sort(comparison);
            }
        }
        public void Traverse(TreeVisitor<T> visitor)
        {
            Traverse(this, visitor);
        }
    }
}
