/*
 * Presents the list, or lone dictionary, found at BasePath inside a nested dictionary data model
 * as typed entries, and keeps that typed view in step with the model. The constructor records
 * whether data existed, creates any missing path, then builds Entries. CreateAppendEmptyEntry and
 * ClearEntries edit the model first and rebuild Entries afterwards, so Entries follows the model
 * and not the reverse. Comparator pairs this collection's entries with another's by identifying
 * field and reports each pair through a callback; GetDiff turns those reports into Added, Updated
 * and Removed lists, and Equals reduces them to one flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tallavel.Utilities;

namespace Tallavel.InventoryModule.Storage.Snapshots
{
    /// <summary>
    /// Generic base class used as the heart of the SnapshotEntry diff process. Unwraps the tier of dictionaries to expose a collection of SnapshotEntry objects and introduces methods
    /// for comparison.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class SnapshotEntryCollection<T> : SnapshotEntry, IEnumerable<T> where T : SnapshotEntry, new()
    {
        /// <summary>
        /// Provides the collection with the method used to identify an entry
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public abstract object GetIdentifyingField( T entry );

        public abstract string GetIdentifyingFieldName( T entry );

        /// <summary>
        /// The collection's entries, generated on every DataModel change
        /// </summary>
        public IReadOnlyList<T> Entries { get; private set; }

        /// <summary>
        /// Appends an empty dictionary to the list at BasePath and rebuilds Entries, so the
        /// returned entry is the one wrapping that new dictionary, at an index equal to the old
        /// count. The value at BasePath must be a list; anything else throws.
        /// </summary>
        public T CreateAppendEmptyEntry()
        {
            var value = NestedDictionaryUtility.GetNestedValue( DataModel, BasePath );
            var type = value.GetType();
            T result;
            if( IsListType( type ) )
            {
                var list = NestedDictionaryUtility.GetPossibleList( DataModel, BasePath );
                var bpList = new List<string>( BasePath ) { list.Count.ToString() };
                list.Add( new Dictionary<string, object>() );
                Entries = GenerateEntries();
                result = Entries.Last();
            }
            else throw new Exception( "Cannot add a child to a non-list" );
            return result;
        }

        /// <summary>
        /// Replaces the value under the last path key with a fresh empty list inside its parent,
        /// then rebuilds, which leaves Entries empty. For BasePath {"Hardware","Disks"} the parent
        /// path is {"Hardware"} and the key is "Disks". BasePath needs at least one key.
        /// </summary>
        public void ClearEntries()
        {
            string[] pathToParent = BasePath.Take( BasePath.Length - 1 ).ToArray();
            NestedDictionaryUtility.SetValue( new List<object>(), BasePath[ BasePath.Length - 1 ], DataModel, pathToParent );
            Entries = GenerateEntries();
        }

        /// <summary>
        /// Walks BasePath and creates what is missing so that later reads find a container. A
        /// missing middle key gets a new dictionary, which the walk then descends into, and a
        /// missing last key gets an empty list. For an empty model and BasePath {"A","B"}, it sets
        /// model["A"] to a new dictionary and model["A"]["B"] to an empty list. A list step
        /// descends only when the key parses as an index below the list's count.
        /// </summary>
        protected void PrepareDictionary()
        {
            object dataSet = DataModel;
            foreach( var key in BasePath )
            {
                var dict = dataSet as Dictionary<string, object>;
                var list = dataSet as List<object>;

                if( dict != null && dict.ContainsKey( key ) )
                {
                    dataSet = dict[ key ];
                }
                else if( list != null )
                {
                    int index;
                    if( int.TryParse( key, out index ) && list.Count > index )
                    {
                        dataSet = list[ index ];
                    }
                }
                else if( dict != null )
                {
                    //Copy lists and non-list collections to something a little more familar to deal with
                    if( key == BasePath.Last() )
                    {
                        dict[ key ] = new List<object>();
                    }
                    else
                    {
                        dataSet = new Dictionary<string, object>();
                        dict[ key ] = dataSet;
                    }
                }
            }
        }

        /// <summary>
        /// With no entries this returns an empty dictionary, not a key holding an empty list.
        /// Otherwise it returns one key, the last path segment, mapped to each entry's serialized
        /// form in order.
        /// </summary>
        public override Dictionary<string, object> Serialize()
        {
            var dictionary = new Dictionary<string, object>();
            var list = new List<object>();

            if( Entries.Count == 0 )
            {
                return dictionary;
            }

            foreach( var snapshotEntry in Entries )
            {
                list.Add( snapshotEntry.Serialize() );
            }
            dictionary.Add( BasePath[ BasePath.Length - 1 ], list );

            return dictionary;
        }

        /// <summary>
        /// HasData is read before PrepareDictionary runs, so it reports whether data existed before
        /// any missing path was created. DataModel must be assigned before PrepareDictionary,
        /// because that walk reads it.
        /// </summary>
        protected SnapshotEntryCollection( IDictionary<string, object> dataModel, string[] basePath )
        {
            BasePath = basePath;
            HasData = NestedDictionaryUtility.GetNestedValue( dataModel, basePath ) != null;
            DataModel = dataModel;
            PrepareDictionary();
            Entries = GenerateEntries( dataModel, BasePath );
        }

        /// <summary>
        /// Helper method to provide the derived class a method for refreshing its entry list. 
        /// </summary>
        /// <returns></returns>
        protected virtual T[] GenerateEntries()
        {
            return GenerateEntries( DataModel, BasePath );
        }

        /// <summary>
        /// A null value yields no entries, and a dictionary yields one entry at the same path. A
        /// list yields one entry per element with the index appended to the path, so a
        /// three-element list at {"Software"} gives entries at {"Software","0"}, {"Software","1"}
        /// and {"Software","2"}.
        /// </summary>
        protected virtual T[] GenerateEntries( IDictionary<string, object> dataModel, string[] pathToEntries )
        {
            var entries = new List<T>();
            var listOrDictionary = NestedDictionaryUtility.GetNestedValue( dataModel, pathToEntries );

            if( listOrDictionary == null )
            {
                return entries.ToArray();
            }

            //If the entry is a dictionary create an S-type (SnapshotEntry) object from it
            if( IsDictionaryType( listOrDictionary.GetType() ) )
            {
                var newEntry = Create<T>( dataModel, pathToEntries, true );
                entries.Add( newEntry );
            }

            //If the entry is a list, create S-type entries for each in the list
            else if( IsListType( listOrDictionary.GetType() ) )
            {
                var dList = NestedDictionaryUtility.GetPossibleList( dataModel, pathToEntries );

                for( var index = 0; index < dList.Count; index++ )
                {
                    var bpList = new List<string>( pathToEntries ) { index.ToString(), };
                    var newEntry = Create<T>( dataModel, bpList.ToArray(), true );
                    entries.Add( newEntry );
                }
            }

            return entries.ToArray();
        }

        /// <summary>
        /// Returns null when the other object has a different runtime type. With a null old, every
        /// entry counts as added. Only non-empty lists get a key, so two matching collections give
        /// an empty dictionary.
        /// </summary>
        public override IDictionary<string, object> GetDiff( IDiffable old )
        {
            if( old != null && !GetType().Equals( old.GetType() ) )
            {
                return null;
            }

            //InnerType is not guaranteed to be the same between 'old' or 'new'. Loop to calculate both in the proper contexts

            IDictionary<string, object> diff = new Dictionary<string, object>();
            var added = new List<object>();
            var updated = new List<object>();
            var removed = new List<object>();

            Action<T, T, CompareState> process = ( oldEntry, newEntry, type ) =>
            {
                // An updated entry contributes the "Updated" part of its own diff, with the
                // identifying field added when absent so the reader can tell which entry changed.
                // An updated entry whose HasData is false matches neither branch and is left out,
                // and equal entries are never recorded.
                if( newEntry != null && newEntry.HasData && type.Equals( CompareState.Updated ) )
                {
                    var innerDiff = ( newEntry.GetDiff( oldEntry )[ "Updated" ] as Dictionary<string, object> );
                    if( !innerDiff.ContainsKey( GetIdentifyingFieldName( newEntry ) ) )
                    {
                        innerDiff.Add( GetIdentifyingFieldName( newEntry ), GetIdentifyingField( newEntry ) );
                    }
                    updated.Add( innerDiff );
                }
                else
                {
                    if( type.Equals( CompareState.Added ) )
                    {
                        added.Add( NestedDictionaryUtility.GetNestedValue( newEntry.Serialize(), BasePath ) );
                    }
                    else if( type.Equals( CompareState.Removed ) )
                    {
                        removed.Add( NestedDictionaryUtility.GetNestedValue( oldEntry.Serialize(), BasePath ) );
                    }
                }
            };

            Comparator( old, process );
            if( added.Count > 0 )
            {
                diff.Add( "Added", added );
            }
            if( updated.Count > 0 )
            {
                diff.Add( "Updated", updated );
            }
            if( removed.Count > 0 )
            {
                diff.Add( "Removed", removed );
            }

            return diff;
        }

        /// <summary>
        /// True only when the other object has the same runtime type and every pair is reported
        /// Equal. Any added, updated or removed entry makes it false, and two empty collections are
        /// equal.
        /// </summary>
        public override bool Equals( object snap )
        {
            if( !GetType().Equals( snap.GetType() ) )
            {
                return false;
            }

            var isEqual = true;
            Action<T, T, CompareState> process = ( oldEntry, newEntry, type ) =>
            {
                isEqual = isEqual && type.Equals( CompareState.Equal );
            };
            Comparator( snap, process );
            return isEqual;
        }

        protected bool Equals( SnapshotEntryCollection<T> other )
        {
            return base.Equals( other ) && Equals( Entries, other.Entries );
        }

        public override int GetHashCode()
        {
            if( Entries == null )
            {
                return 0;
            }
            return Entries.GetHashCode();
        }

        /// <summary>
        /// Each new entry is matched to the first old entry with an equal id and reported as Equal
        /// or Updated according to entry equality, or as Added when nothing matches. Then each old
        /// entry whose id no new entry had is reported Removed. With old ids {1,2} and new ids
        /// {2,3}, id 2 is Equal or Updated, 3 is Added and 1 is Removed. Anything that is not a
        /// collection of the same T, null included, counts as an empty old side.
        /// </summary>
        private void Comparator( object staleObject, Action<T, T, CompareState> doCompare )
        {
            var snapshot = staleObject as SnapshotEntryCollection<T>;

            IReadOnlyList<T> newList = Entries;
            IReadOnlyList<T> oldList = new List<T>();

            if( snapshot != null )
            {
                oldList = snapshot.Entries;
            }
            var knownIDs = new HashSet<object>();

            //Walk the left side
            foreach( var newEntry in newList )
            {
                var id = GetIdentifyingField( newEntry );

                // The id is recorded even when it is null. So an old entry with a null id is not
                // reported Removed when some new entry also had a null id, and a new entry with a
                // null id always counts as Added.
                knownIDs.Add( id );

                var isMatch = false;
                if( id != null )
                {
                    foreach( var oldEntry in oldList )
                    {
                        if( id.Equals( GetIdentifyingField( oldEntry ) ) )
                        {
                            isMatch = true;
                            doCompare( oldEntry, newEntry, oldEntry.Equals( newEntry ) ? CompareState.Equal : CompareState.Updated );
                            break;
                        }
                    }
                }
                if( !isMatch )
                {
                    doCompare( null, newEntry, CompareState.Added );
                }
            }

            //Walk the right, and pick out any removed entries
            foreach( var old in oldList )
            {
                if( !knownIDs.Contains( GetIdentifyingField( old ) ) )
                {
                    doCompare( old, null, CompareState.Removed );
                }
            }
        }

        #region IEnumerator implementation
        /// <summary>
        /// Enumerates the current Entries. A rebuild assigns a new array, so an enumeration already
        /// under way keeps the old one.
        /// </summary>
        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            return Entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Entries.GetEnumerator();
        }
        #endregion
    }
}
