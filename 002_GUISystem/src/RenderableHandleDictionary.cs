using System;
using System.Collections.Generic;

namespace GUISystem
{
	/// <summary>
	/// An open-addressed hash table keyed by RenderableHandle, using linear probing. It follows the
	/// same scheme as intDictionary.
	/// </summary>
	public class RenderableHandleDictionary<U>
	{
		public RenderableHandleDictionary<U>.Enumerator GetEnumerator() {
			return new Enumerator( this );
		}


		public void Clear() {
			for( int i = 0; i < m_hash.Length; i++ ) {
				// Values are reset so the table keeps no references, while its capacity is kept.
				m_hash[ i ].value = default( U );
				m_hash[ i ].state = 0;
			}
			m_entries = 0;
		}

		public bool ContainsValue( U value, IEqualityComparer<U> comparer ) {
			for( int i = 0; i < m_hash.Length; i++ ) {
				if( m_hash[ i ].state == 1 && comparer.Equals( value, m_hash[ i ].value ) ) return true;
			}
			return false;
		}

		public int Count { get { return ( int )m_entries; } }

		RenderableHandleDictionary<U>.KeyValuePair[] m_hash = RenderableHandleDictionary<U>.s_empty;
		uint m_entries;

		static RenderableHandleDictionary<U>.KeyValuePair[] s_empty = new KeyValuePair[] { };

		// Almost IDictionary
		public bool TryGetValue( RenderableHandle key, out U value ) {
			// An empty table may have zero slots, and the modulo below would then divide by zero.
			if( m_entries == 0 ) {
				value = default( U );
				return false;
			}
			int index = ( int )key % m_hash.Length;

			for( int probes = 0; probes < m_hash.Length; probes++ ) {
				RenderableHandleDictionary<U>.KeyValuePair pair = m_hash[ index ];
				switch( pair.state ) {
					case 0: // end of linear probe
						value = default( U );
						return false;
					case 1: // in use
						if( pair.key == key ) {
							value = pair.value;
							return true;
						}
						break;
				}
				index = ( index + 1 ) % m_hash.Length;
			}
			value = default( U );
			return false;
		}

		/// <summary>
		/// Removes the key from the table if it exists
		/// It invalidates previous enumerators
		/// </summary>
		/// <param name="key">The key to remove</param>
		/// <returns>true if the key existed and was removed, false otherwise</returns>
		public bool Remove( RenderableHandle key ) {
			if( m_entries == 0 ) return false;

			int index = ( int )key % m_hash.Length;
			for( int probes = 0; probes < m_hash.Length; probes++ ) {
				RenderableHandleDictionary<U>.KeyValuePair pair = m_hash[ index ];
				switch( pair.state ) {
					case 0: // end of linear probe
						return false;
					case 1: // key in use
						if( pair.key == key ) {
							// The slot is marked deleted (2) rather than emptied, so lookups for
							// keys stored past it keep probing.
							m_hash[ index ].state = 2;
							--m_entries;
							return true;
						}
						break;
				}
				index = ( index + 1 ) % m_hash.Length;
			}
			return false;
		}

		public bool ContainsKey( RenderableHandle key ) {
			U dummy;
			return TryGetValue( key, out dummy );
		}

		public void Add( RenderableHandle key, U value ) {
			Update( key, value, true );
		}

		void Grow() {
			RenderableHandleDictionary<U>.KeyValuePair[] oldArray = m_hash;
			// Sizes run 0, 4, 12, 28. Only in-use slots are reinserted, so deleted markers are
			// dropped.
			m_hash = new RenderableHandleDictionary<U>.KeyValuePair[ ( oldArray.Length + 2 ) * 2 ];
			m_entries = 0; // we'll recount
			for( int i = 0; i < oldArray.Length; i++ ) {
				if( oldArray[ i ].state == 1 ) {
					Update( oldArray[ i ].key, oldArray[ i ].value, true );
				}
			}
		}

		public U this[ RenderableHandle key ] {
			get {
				U ret;
				if( TryGetValue( key, out ret ) ) {
					return ret;
				} else throw new KeyNotFoundException();
			}
			set {
				Update( key, value, false );
			}
		}

		void Update( RenderableHandle key, U value, bool dupKeyThrow ) {
			// With 12 slots this grows once 8 entries are held (8 * 3 / 2 + 1 = 13). The check
			// runs before the key is looked up, so replacing an existing key can grow the table
			// too.
			if( ( m_entries * 3 / 2 + 1 ) >= m_hash.Length ) {
				Grow();
			}
			// Even if we grow, we still need to do this, because of the overload
			int index = ( int )key % m_hash.Length;

			// The grow above guarantees a slot not in use; a deleted one is taken unless the key is found further on
			int freeIndex = -1;
			bool fFound = false;
			for( int probes = 0; !fFound && probes < m_hash.Length; probes++ ) {
				switch( m_hash[ index ].state ) {
					case 0:
						fFound = true;
						break;
					case 2:
						if( freeIndex == -1 ) freeIndex = index;
						index = ( index + 1 ) % m_hash.Length;
						break;
					case 1:
						if( m_hash[ index ].key == key ) {
							if( dupKeyThrow ) throw new ArgumentException( "Duplicate key" );
							else { // we happen to be Update(...) with dup key allowable
								--m_entries; // offset increase at bottom
							}
							fFound = true; // Dup key, but we don't care, so we always replace on exact collision.
							freeIndex = index;
						} else {
							index = ( index + 1 ) % m_hash.Length;
						}
						break;
				}
			}
			if( freeIndex != -1 ) index = freeIndex;

			++m_entries;
			m_hash[ index ].key = key;
			m_hash[ index ].value = value;
			m_hash[ index ].state = 1;
		}

		struct KeyValuePair
		{
			public RenderableHandle key;
			public U value;
			public byte state; // 0 never had -- stop here, 1 in use, 2 deleted -- continue
		}

		/// <summary>
		/// This is a struct, so foreach over the dictionary allocates nothing.
		/// </summary>
		public struct Enumerator
		{
			RenderableHandleDictionary<U> m_dict;
			int m_curLoc;

			internal Enumerator( RenderableHandleDictionary<U> dictionary ) {
				m_dict = dictionary;
				m_curLoc = -1; // curLoc++, so this means to start at 0
			}

			/// <summary>
			/// KeyValuePair&lt;RenderableHandle, U&gt; here is the framework's generic struct, not
			/// the nested one. It is valid only after MoveNext has returned true.
			/// </summary>
			public KeyValuePair<RenderableHandle, U> Current {
				get { return new KeyValuePair<RenderableHandle, U>( m_dict.m_hash[ m_curLoc ].key, m_dict.m_hash[ m_curLoc ].value ); } // state assumed to be in use (if MoveNext worked)
			}

			public bool MoveNext() {
				do {
					++m_curLoc;
					if( m_dict.m_hash.Length <= m_curLoc ) return false;
				} while( m_dict.m_hash[ m_curLoc ].state != 1 );
				return true;
			}
		}
	}
}
