// Stand-in for the outside TBKMath library (not served by any package registry): a rooted tree
// read from and written to Newick text, with the members the project calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TBKMath
{
    /// <summary>
    /// A rooted tree parsed from Newick text. Every node is itself a Tree with a name, the length
    /// of the branch to its parent and a payload.
    /// </summary>
    public class Tree<T>
    {
        private static readonly char[] quotedNameCharacters = new char[] { '(', ')', ',', ':', ';', '\'' };

        private List<Tree<T>> children = new List<Tree<T>>();

        /// <summary>Node label; an unnamed node has the empty string.</summary>
        public string Name { get; set; }

        /// <summary>Length of the branch to the parent; 0 when the text gives none.</summary>
        public double BranchLength { get; set; }

        /// <summary>Node payload, default(T) until set.</summary>
        public T Contents { get; set; }

        /// <summary>Parent node; null at the root.</summary>
        public Tree<T> Parent { get; private set; }

        /// <summary>Child nodes in text order; empty at a leaf.</summary>
        public List<Tree<T>> Children
        {
            get { return children; }
        }

        /// <summary>Newick text of the tree as it now stands.</summary>
        public string Descriptor
        {
            get { return GetDescriptor(); }
        }

        /// <summary>
        /// Parses a Newick descriptor, with or without the closing ';'. A bare name gives a single
        /// node. Throws FormatException on malformed text.
        /// </summary>
        public Tree(string descriptor, Tree<T> parent = null)
        {
            NewickReader reader = new NewickReader(descriptor);
            reader.SkipWhiteSpace();
            reader.ReadNode(this);
            reader.SkipWhiteSpace();
            if (!reader.AtEnd && reader.Peek == ';')
            {
                reader.Advance();
                reader.SkipWhiteSpace();
            }
            if (!reader.AtEnd)
            {
                throw reader.Error("unexpected character '" + reader.Peek + "'");
            }
            Parent = parent;
        }

        private Tree()
        {
            Name = string.Empty;
        }

        /// <summary>A single node with the given name and contents, for building trees in code.</summary>
        internal static Tree<T> Node(string name, T contents)
        {
            Tree<T> node = new Tree<T>();
            node.Name = name;
            node.Contents = contents;
            return node;
        }

        /// <summary>Appends a child and makes this node its parent.</summary>
        public void AddChild(Tree<T> child)
        {
            child.Parent = this;
            children.Add(child);
        }

        /// <summary>Writes the tree as Newick text ending in ';'.</summary>
        public string GetDescriptor()
        {
            StringBuilder sb = new StringBuilder();
            write(sb, true);
            sb.Append(';');
            return sb.ToString();
        }

        private void write(StringBuilder sb, bool isRoot)
        {
            if (children.Count > 0)
            {
                sb.Append('(');
                for (int i = 0; i < children.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(',');
                    }
                    children[i].write(sb, false);
                }
                sb.Append(')');
            }
            sb.Append(formatName(Name));
            if (!isRoot || BranchLength != 0)
            {
                sb.Append(':');
                sb.Append(BranchLength.ToString("R", CultureInfo.InvariantCulture));
            }
        }

        private static string formatName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            if (name.IndexOfAny(quotedNameCharacters) < 0 && name.Trim() == name)
            {
                return name;
            }
            return "'" + name.Replace("'", "''") + "'";
        }

        /// <summary>Names of every node with children, and of the root, in pre-order.</summary>
        public List<string> GetInternalNodeNames()
        {
            List<string> names = new List<string>();
            collectInternalNodeNames(names, true);
            return names;
        }

        private void collectInternalNodeNames(List<string> names, bool isRoot)
        {
            if (isRoot || children.Count > 0)
            {
                names.Add(Name);
            }
            foreach (Tree<T> child in children)
            {
                child.collectInternalNodeNames(names, false);
            }
        }

        /// <summary>Renames every node whose name is a key of the map; other names are kept.</summary>
        public void RenameNodes(Dictionary<string, string> map)
        {
            string newName;
            if (map.TryGetValue(Name, out newName))
            {
                Name = newName;
            }
            foreach (Tree<T> child in children)
            {
                child.RenameNodes(map);
            }
        }

        /// <summary>
        /// Reroots the tree at the node with the given name and returns the new root. The branches
        /// on the path to the old root are reversed, each keeping its length, so the first child
        /// of the new root hangs on the branch that led to the named node; for a leaf this is its
        /// only child and the branch is the trunk. An unnamed old root left with one child is
        /// removed and its two branches joined. Throws ArgumentException if no node has the name.
        /// </summary>
        public static Tree<T> Reroot(Tree<T> tree, string name)
        {
            Tree<T> target = tree.find(name);
            if (target == null)
            {
                throw new ArgumentException("No node named '" + name + "' in the tree.", "name");
            }
            if (target.Parent == null)
            {
                return target;
            }

            Tree<T> oldRoot = tree;
            while (oldRoot.Parent != null)
            {
                oldRoot = oldRoot.Parent;
            }

            // Walk up from the target, hanging each former parent below its former child.
            Tree<T> node = target;
            Tree<T> parent = node.Parent;
            double length = node.BranchLength;
            node.Parent = null;
            node.BranchLength = 0;
            bool first = true;
            while (parent != null)
            {
                Tree<T> grandParent = parent.Parent;
                double parentLength = parent.BranchLength;
                parent.children.Remove(node);
                parent.Parent = node;
                parent.BranchLength = length;
                if (first)
                {
                    node.children.Insert(0, parent);
                    first = false;
                }
                else
                {
                    node.children.Add(parent);
                }
                node = parent;
                parent = grandParent;
                length = parentLength;
            }

            if (oldRoot.children.Count == 1 && string.IsNullOrEmpty(oldRoot.Name))
            {
                Tree<T> only = oldRoot.children[0];
                Tree<T> above = oldRoot.Parent;
                int index = above.children.IndexOf(oldRoot);
                only.BranchLength += oldRoot.BranchLength;
                only.Parent = above;
                above.children[index] = only;
            }
            return target;
        }

        private Tree<T> find(string name)
        {
            if (Name == name)
            {
                return this;
            }
            foreach (Tree<T> child in children)
            {
                Tree<T> found = child.find(name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Names each unnamed node that has children prefix + count, counting up from the given
        /// count in pre-order (I1, I2, ...). Named nodes and leaves are left alone, so a second call
        /// changes nothing.
        /// </summary>
        public static void NumberIntermediates(Tree<T> tree, ref int count, string prefix)
        {
            if (tree.children.Count > 0 && string.IsNullOrEmpty(tree.Name))
            {
                count++;
                tree.Name = prefix + count.ToString(CultureInfo.InvariantCulture);
            }
            foreach (Tree<T> child in tree.children)
            {
                NumberIntermediates(child, ref count, prefix);
            }
        }

        /// <summary>Sets Contents of every node whose name is a key of the map; others are kept.</summary>
        public static void Decorate(Tree<T> tree, Dictionary<string, T> contents)
        {
            T value;
            if (contents.TryGetValue(tree.Name, out value))
            {
                tree.Contents = value;
            }
            foreach (Tree<T> child in tree.children)
            {
                Decorate(child, contents);
            }
        }

        /// <summary>Recursive-descent reader for Newick text.</summary>
        private class NewickReader
        {
            private readonly string text;
            private int position;

            public NewickReader(string text)
            {
                this.text = text;
            }

            public bool AtEnd
            {
                get { return position >= text.Length; }
            }

            public char Peek
            {
                get { return text[position]; }
            }

            public void Advance()
            {
                position++;
            }

            public void SkipWhiteSpace()
            {
                while (!AtEnd && char.IsWhiteSpace(text[position]))
                {
                    position++;
                }
            }

            public FormatException Error(string message)
            {
                return new FormatException("Malformed Newick text at position " + position + ": " + message + ".");
            }

            /// <summary>node := ['(' node {',' node} ')'] [name] [':' length]</summary>
            public void ReadNode(Tree<T> node)
            {
                SkipWhiteSpace();
                if (!AtEnd && Peek == '(')
                {
                    Advance();
                    while (true)
                    {
                        Tree<T> child = new Tree<T>();
                        ReadNode(child);
                        node.AddChild(child);
                        SkipWhiteSpace();
                        if (AtEnd)
                        {
                            throw Error("missing ')'");
                        }
                        if (Peek == ',')
                        {
                            Advance();
                        }
                        else if (Peek == ')')
                        {
                            Advance();
                            break;
                        }
                        else
                        {
                            throw Error("unexpected character '" + Peek + "'");
                        }
                    }
                }
                node.Name = readName();
                SkipWhiteSpace();
                if (!AtEnd && Peek == ':')
                {
                    Advance();
                    node.BranchLength = readLength();
                }
            }

            private string readName()
            {
                SkipWhiteSpace();
                if (!AtEnd && Peek == '\'')
                {
                    Advance();
                    StringBuilder sb = new StringBuilder();
                    while (true)
                    {
                        if (AtEnd)
                        {
                            throw Error("unterminated quoted name");
                        }
                        char c = Peek;
                        Advance();
                        if (c == '\'')
                        {
                            if (!AtEnd && Peek == '\'')
                            {
                                sb.Append('\'');
                                Advance();
                            }
                            else
                            {
                                return sb.ToString();
                            }
                        }
                        else
                        {
                            sb.Append(c);
                        }
                    }
                }
                int start = position;
                while (!AtEnd && Array.IndexOf(quotedNameCharacters, Peek) < 0)
                {
                    Advance();
                }
                if (!AtEnd && Peek == '\'')
                {
                    throw Error("quote inside a name");
                }
                return text.Substring(start, position - start).Trim();
            }

            private double readLength()
            {
                SkipWhiteSpace();
                int start = position;
                while (!AtEnd && Peek != ',' && Peek != ')' && Peek != '(' && Peek != ';' && !char.IsWhiteSpace(Peek))
                {
                    Advance();
                }
                string s = text.Substring(start, position - start);
                double length;
                if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out length))
                {
                    throw Error("bad branch length '" + s + "'");
                }
                return length;
            }
        }
    }
}
