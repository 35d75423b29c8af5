using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TBKMath;
using Troschuetz.Random;

namespace CalriVan
{
    /// <summary>A collection of polymer objects and methods</summary>
    /// <typeparam name="U">
    /// The type of polymer encoder being used to encode to native monomer type T</typeparam>
    /// <typeparam name="T">
    /// The native monomer type of the polymers stored in the collection</typeparam>
    public class PolymerCollection<U,T> :PolymerCollection, IEnumerable 
        where U :MonomerEncoder<T>, new()
    {
        /// <summary>
        /// The encoder is static, so every PolymerCollection with the same U and T shares one
        /// instance, and a set from any collection changes it for all of them.
        /// </summary>
        static MonomerEncoder<T> encoder;
        /// <summary>Gets or sets the monomer encoder associated with the collection</summary>
        public MonomerEncoder<T> Encoder
        {
            get => encoder;
            set
            {
                // The incoming encoder must encode T and be a U, since members are given it cast
                // to U.
                if (typeof(T) != value.NativeType || !(value is U))
                {
                    throw new Exception("Mismatch between monomer type and Encoder type.");
                }
                else
                {
                    encoder = value;
                }
            } 
        }
        protected Dictionary<string, Polymer<U,T>> members;

        /// <summary>Initalize an empty polymer collection</summary>
        public PolymerCollection()
        {
            // The encoder is created only once per closed generic type. Later constructions reuse
            // the shared instance.
            if (encoder == null)
            {
                encoder = new U();
            }
            Name = "Anonymous";
            members = new Dictionary<string, Polymer<U, T>>();

            //Initialize maxLength
            this.maxLength = 0;

        }

        /// <summary>Initialize a PolymerCollection by passing in a list of polymers</summary>
        public PolymerCollection(List<Polymer<U,T>> _members)
        {
            if (encoder == null)
            {
                encoder = new U();
            }
            Name = "Anonymous";
            members = new Dictionary<string, Polymer<U, T>>();
            for (int i = 0; i < _members.Count; i++)
            {
                // Every member is given the shared encoder before it is keyed by UID. A duplicate
                // UID in the list makes Add throw, and by then earlier members have already had
                // their encoder replaced.
                _members[i].Encoder = (U)encoder;
                members.Add(_members[i].UID, _members[i]);
            }
            //Initialize Max Length
            this.maxLength = getMaxLength(this); 
        }

        /// <summary>Initialize a PolymerCollection by passing in a string</summary>
        public PolymerCollection(string dataString, SequenceFileFormat format = SequenceFileFormat.FASTA)
        {
            if (encoder == null)
            {
                encoder = new U();
            }
            Name = "Anonymous";
            members = new Dictionary<string, Polymer<U, T>>();
            // Formats other than FASTA and FASTQ fall through and leave the collection empty.
            switch (format)
            {
                case SequenceFileFormat.FASTA:
                    // FromFASTA and FromFASTQ do not assign the collection encoder to the polymers
                    // they create.
                    this.FromFASTA(dataString);
                    break;
                case SequenceFileFormat.FASTQ:
                    this.FromFASTQ(dataString);
                    break;
            }
        }

        /// <summary>Access a polymer by UID</summary>
        public Polymer<U,T> this[string uid]
        {
            get
            {
                return members[uid];
            }
        }

        /// <summary>Test for the presence of a polymer</summary>
        public bool Contains(string uid)
        {
            return members.ContainsKey(uid);
        }

        /// <summary>Access a polymer by index</summary>
        public Polymer<U,T> MemberByIndex(int i)
        {
            // The index follows Keys.ElementAt, so each call walks the dictionary and costs O(i).
            // The order is the dictionary's enumeration order.
            if (i < 0 | i > members.Count - 1)
            {
                throw new IndexOutOfRangeException();
            }
            return members[members.Keys.ElementAt(i)];
        }

        /// <summary>Resets the UID of a polymer in the collection</summary>
        public void ResetUID(string currentUID, string newUID)
        {
            // Renaming to the same UID is a no-op, so it is not rejected as a duplicate.
            if (newUID == currentUID)
            {
                return;
            }
            if (members.ContainsKey(currentUID))
            {
                if (!members.ContainsKey(newUID))
                {
                    // The polymer's own UID and its dictionary key are changed together so that
                    // they stay in step.
                    Polymer<U, T> p = members[currentUID];
                    p.UID = newUID;
                    members.Add(newUID, p);
                    members.Remove(currentUID);
                    return;
                }
                else
                {
                    throw new ArgumentException("The new UID duplicates an existing UID.");
                }
            }
            else
            {
                throw new KeyNotFoundException("No item identified as " +currentUID+ " was found.");
            }
        }

        /// <summary>Syncronize internal UID stored by Polymer<,> with its key as stored in the sfc</summary>
        public void ReconcileUIDs()
        {
            Dictionary<string, Polymer<U, T>> newMembers = new Dictionary<string, Polymer<U, T>>();
            foreach (string key in members.Keys)
            {
                // The collection is rebuilt keyed by each polymer's current UID. If two polymers
                // now share a UID, Add throws and the old dictionary is kept.
                newMembers.Add(members[key].UID, members[key]);
            }
            this.members = newMembers;
        }

        /// <summary>Rename a collection of UIDs in batch</summary>
        public void ResetUIDs(Dictionary<string,string> reIDKey)
        {
            // The whole map is validated before anything is renamed, so a bad pair leaves the
            // collection untouched.
            foreach (KeyValuePair<string,string> pair in reIDKey)
            {
                if (!members.ContainsKey(pair.Key))
                {
                    throw new ArgumentException("The UID "+pair.Key+" does not exist.");
                }
                // Only clashes with existing UIDs are checked. If two pairs rename to the same new
                // UID, the second Add below throws partway through the batch.
                if (members.ContainsKey(pair.Value))
                {
                    if (pair.Key != pair.Value)
                    {
                        throw new ArgumentException("The UID "+pair.Value+" already exists.");
                    }
                }
            }

            // Renames run in dictionary order. A swap such as {a→b, b→a} passes validation only if
            // neither target exists, and a target that exists fails validation. So chained renames
            // onto UIDs that are still present are rejected rather than reordered.
            foreach (string key in reIDKey.Keys)
            {
                if (reIDKey[key] != key)
                {
                    Polymer<U, T> p = members[key];
                    p.UID = reIDKey[key];
                    members.Add(p.UID, p);
                    members.Remove(key);
                }
            }
        }

        /// <summary>Add a new polymer by UID and nucleotide string</summary>
        public void AddNewPolymer(string uid, string sequenceString, string qualityString = null)
        {
            if (members.ContainsKey(uid))
            {
                throw new ArgumentException("A polymer with the same uid is already present.");
            }
            else
            {
                members.Add(uid, new Polymer<U, T>(uid, sequenceString, qualityString));
                // The polymer gets the collection's shared encoder right after insertion.
                members[uid].Encoder = (U)encoder;

                    //Update maxLength if supplied sequenceString is the first or has a greater than maxLength
                    if (members.Count == 1)
                    
                        this.maxLength = sequenceString.Length; 
                    
                    else 
                        if (sequenceString.Length > this.maxLength) 
                            this.maxLength = sequenceString.Length; 
                    
                        

            }
        }

        /// <summary>Add a polymer to the collection</summary>
        public void AddMember(Polymer<U, T> polymer)
        {
            if (members.ContainsKey(polymer.UID))
            {
                throw new ArgumentException("A polymer with the same UID is already present.");
            }

            // The added polymer's encoder is replaced by the collection's shared one.
            polymer.Encoder = (U)encoder;
            members.Add(polymer.UID, polymer);

                    //Update maxLength if supplied polymer is the first or has a greater than maxLength
                    if (members.Count == 1)
                        this.maxLength = polymer.Seq.Length; 
                    else 
                        if (polymer.Seq.Length > this.maxLength) 
                        this.maxLength = polymer.Seq.Length; 
                    
        }

        /// <summary>Append another collection of the same polymer/encoder types</summary>
        public void Append(PolymerCollection<U,T> collection)
        {
            // Members are shared by reference with the source collection, not copied. A duplicate
            // UID throws after earlier members have already been added.
            foreach (Polymer<U,T> member in collection)
            {
                if (members.ContainsKey(member.UID))
                {
                    throw new ArgumentException("A polymer with the same UID is already present.");
                }
                else 
                { 
                    members.Add(member.UID, member); 
                }
            }

            // Taking the larger of the two maxima is valid because appending never shortens any
            // member.
            if (collection.maxLength > this.maxLength)
            {
                this.maxLength = collection.maxLength;
            }
            
        }

        /// <summary>Remove a polymer from collection</summary>
        public bool RemoveMember(string uid)
        {
            if (!members.ContainsKey(uid))
            {
                return false;
            }
            // The length is read before removal. Only removing a member of maximal length forces a
            // full rescan.
            int n = members[uid].Seq.Length;
            members.Remove(uid);

            // Removing the longest member rescans, which leaves 0 when the collection becomes
            // empty.
            if (n == this.maxLength)
            {
                this.maxLength = getMaxLength(this);
            }
            return true;

        }
        
        /// <summary>Remove a list of strings identified as polymers from the list (UIDs).</summary>
        public bool RemoveMembers(List<string> toRemove)
        {
            bool allFound = true;
            bool update_maxLength = false;

            // Missing UIDs are skipped but make the result false. Existing ones are still removed.
            foreach (string uid in toRemove)
            {
                if (!members.ContainsKey(uid))
                {
                    allFound = false;
                }
                else
                {
                    if (members[uid].Seq.Length == this.maxLength)
                    {
                        update_maxLength = true;
                    }
                    members.Remove(uid);
                }

            }
            // One rescan after the loop covers any number of removed maximal-length members.
            if (update_maxLength)
            {
                this.maxLength = getMaxLength(this);
            }
            return allFound;
        }


        /// <summary>Returns the number of polymers in the collection</summary>
        public int Count { get { return members.Count; } }

        /// <summary>Removes all members</summary>
        public void Clear()
        {
            members.Clear();
            this.maxLength = 0;
        }

        /// <summary>Returns an enumerator</summary>
        public PolymerEnum<U,T> GetEnumerator()
        {
            // The enumerator walks the live dictionary, so changing members during a foreach makes
            // MoveNext throw.
            return new PolymerEnum<U,T>(members);
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        /// <summary>
        /// An empty collection yields 0.
        /// </summary>
        static int getMaxLength(PolymerCollection<U, T> pc)
        {
            int _n = 0;
            foreach (Polymer<U, T> p in pc)
            {
                if (p.Seq.Length > _n)
                {
                    _n = p.Seq.Length;
                }
            }
            return _n;
        }

        static bool getHasUniformLength(PolymerCollection<U, T> pc)
        {
            // An empty collection counts as uniform.
            if (pc.Count < 1)
            {
                return true;
            }
            int n = pc.members.First().Value.Seq.Length;
            foreach (Polymer<U, T> p in pc)
            {
                if (p.Seq.Length != n)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Returns true if all polymers have the same length</summary>
        public bool HasUniformLength()
        {
            return getHasUniformLength(this);
        }

        /// <summary>Returns a list of the polymer UIDs in the collection</summary>
        public List<string> GetUIDs()
        {
            List<string> _uids = new List<string>();
            foreach (Polymer<U,T> p in members.Values)
            {
                _uids.Add(p.UID);
            }
            return _uids;
        }

        /// <summary>Returns a list of the polymer names in the collection</summary>
        public List<string> GetNames()
        {
            List<string> _names = new List<string>();
            foreach (Polymer<U, T> p in members.Values)
            {
                _names.Add(p.Name);
            }
            return _names;
        }

        /// <summary>Parse a fasta style string into a collection</summary>
        public void FromFASTA(string fastaString)
        {
            var sequences = SequenceFileReader.ReadFASTA(fastaString);
            
            foreach (KeyValuePair<string,string> pair in sequences)
            {
                // This does not update an existing entry. A UID already in the collection makes
                // Add throw.
                members.Add(pair.Key, new Polymer<U, T>(pair.Key, pair.Value));
            }
            //Update MaxLength
            this.maxLength = getMaxLength(this);
        }

        /// <summary>Parse a fastq style string into a collection</summary>
        public void FromFASTQ(string fastqString)
        {
            Dictionary<string,string[]> sequences = SequenceFileReader.ReadFASTQ(fastqString);

            foreach (var member in sequences)
            {
                // Value[0] is the sequence and Value[1] the quality string, as built by
                // SequenceFileReader.ReadFASTQ.
                members.Add(member.Key, new Polymer<U, T>(member.Key, member.Value[0], member.Value[1]));
            }
            //Update MaxLength
            this.maxLength = getMaxLength(this);
        }

        /// <summary>Returns a polymer collection as a string in the specified file format</summary>
        public static string ToString(PolymerCollection <U, T> pc, 
        SequenceFileFormat format)
        {
            StringBuilder _sb = new StringBuilder();
            // Records are written in the collection's enumeration order and simply concatenated,
            // so each polymer's ToString must end its own lines.
            foreach (Polymer<U,T> p in pc)
            {
                _sb.Append(p.ToString(format));
            }
            return _sb.ToString();
        }
        public string ToString(SequenceFileFormat format)
        {
            return ToString(this, format);
        }
    }

    /// <summary>Enumerator object for iterating through PolymerCollection collection</summary>
    public class PolymerEnum<U, T> : System.Collections.IEnumerator
        where U : MonomerEncoder<T>, new()
    {
        Dictionary<string, Polymer<U, T>>.Enumerator enumerator;

        Dictionary<string, Polymer<U,T>> members;
        public PolymerEnum(Dictionary<string, Polymer<U,T>> _members)
        {
            this.members = _members;
            this.enumerator = members.GetEnumerator();
        }

        public bool MoveNext()
        {
            return enumerator.MoveNext();
        }


        /// <summary>
        /// Reset does nothing, so the enumerator cannot be rewound. Create a new one instead.
        /// </summary>
        public void Reset()
        {
        }

        object IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }

        public Polymer<U, T> Current
        {
            get
            {
                // A Dictionary enumerator does not throw IndexOutOfRangeException from Current.
                // Before MoveNext or after the end it returns a default pair, so Value is null.
                try
                {
                    return enumerator.Current.Value;
                }
                catch (IndexOutOfRangeException)
                {
                    // Convert an out of range access into
                    // the exception expected from an enumerator.
                    throw new InvalidOperationException();
                }
            }
        }
    }
}
