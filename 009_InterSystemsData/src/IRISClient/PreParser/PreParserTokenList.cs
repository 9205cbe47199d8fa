/*
 * Stores tokens in a doubly linked list of TokenListNode objects. The list keeps the head, tail
 * and count, and each node keeps its neighbour links. The insert and remove methods relink the
 * neighbours and move the head or tail when a change happens at an end. LinkedListEnumerator walks
 * the nodes in either direction and can be cloned to keep a position while another copy moves on.
 */
using System;

namespace InterSystems.Data.IRISClient.PreParser
{
	internal sealed class	TokenListNode
	{
		private TokenListNode m_Previous;
		private TokenListNode m_Next;
		private Token m_Value;

		internal TokenListNode( Token Value, TokenList	Owner )
		{
			m_Previous = null;
			m_Next = null;
			m_Value = Value;
		}

		internal Token Value
		{
			get
			{
				return m_Value;
			}
			set
			{
				m_Value = value;
			}
		}

		internal TokenListNode Previous
		{
			get
			{
				return m_Previous;
			}
		}

		internal TokenListNode Next
		{
			get
			{
				return m_Next;
			}
		}

		internal void SetPrevious( TokenListNode node )
		{
			m_Previous = node;
		}

		internal void SetNext( TokenListNode node )
		{
			m_Next = node;
		}
	}
	
	internal sealed class	TokenList
	{
		private int m_Count;
		private TokenListNode m_Head;
		private TokenListNode m_Tail;

		internal int Count
		{
			get { return m_Count; }
		}
		/// <summary>
		/// Each access walks from the head, so its cost grows with the index, and the enumerator is
		/// cheaper for visiting every token. On an empty list, Count - 1 is -1, so index 0 is
		/// rejected.
		/// </summary>
		internal Token this[ int index ]
		{
			get
			{
				if ( index > Count - 1 )
				{
					throw new System.ArgumentOutOfRangeException( "index", index, "ArgumentOutOfRange_Index" );
				}

				TokenListNode Node = First;

				for( int i = 0; i < index; i++ )
				{
					Node = Node.Next;
				}

				return Node.Value;
			}
			set
			{
				if ( index > Count - 1 )
				{
					throw new System.ArgumentOutOfRangeException( "index", index, "ArgumentOutOfRange_Index" );
				}

				TokenListNode Node = First;

				for( int i = 0; i < index; i++ )
				{
					Node = Node.Next;
				}

				Node.Value = value;
			}
		}

		#region Enumerator

		private sealed class LinkedListEnumerator : ITokenEnumerator
		{
			private TokenList m_List;
			private TokenListNode m_Current;
			/// <summary>
			/// Once set, m_bEOF makes both MoveNext and MovePrevious return false until Reset, so a
			/// walk that has run off either end cannot turn back.
			/// </summary>
			private bool m_bEOF;
			#region ENUMERATOR functions
			/// <summary>
			/// The copy shares the list but keeps its own position and end flag, so moving one copy
			/// does not move the other.
			/// </summary>
			public ITokenEnumerator Clone()
			{
				return new LinkedListEnumerator(this);
			}
			#endregion

			internal LinkedListEnumerator(TokenList  List)
			{
				m_List = List;
				m_Current = null;
				m_bEOF = false;
			}
			internal LinkedListEnumerator(LinkedListEnumerator p_Enum)
			{
				this.m_List = p_Enum.m_List;
				this.m_Current = p_Enum.m_Current;
				this.m_bEOF = p_Enum.m_bEOF;
			}


			#region PUBLIC functions

			public int Count
			{
				get
				{
					return m_List.Count;
				}
			}
			public Token Current
			{
				get
				{
					return m_Current.Value;
				}
			}

			public bool MoveNext()
			{
				if ( m_bEOF )
				{
					return false;
				}

				// A null current node means the walk has not started. MoveNext therefore begins at
				// the head, while MovePrevious begins at the tail.
				if ( null == m_Current )
				{
					m_Current = m_List.First;
				}
				else
				{
					m_Current = m_Current.Next;
				}

				// Records whether the step ran off the list and returns the opposite. On an empty
				// list the first move already returns false.
				return !( m_bEOF = ( null == m_Current ) );
			}

			public bool MovePrevious()
			{
				if ( m_bEOF )
				{
					return false;
				}

				if ( null == m_Current )
				{
					m_Current = m_List.Last;
				}
				else
				{
					m_Current = m_Current.Previous;
				}

				return !( m_bEOF = ( null == m_Current ) );
			}

			public void Reset()
			{
				m_Current = null;
				m_bEOF = false;
			}

			#endregion
		}

		public ITokenEnumerator GetEnumerator()
		{
			return new LinkedListEnumerator( this );
		}
		#endregion

		internal TokenListNode Append( Token Value )
		{
			TokenListNode Node = new TokenListNode( Value, this );

			// In an empty list the node becomes the head here, and it also becomes the tail below,
			// which is set in both branches.
			if ( m_Head == null )
			{
				m_Head = Node;
			}
			else
			{
				m_Tail.SetNext( Node );
				Node.SetPrevious( m_Tail );
			}

			m_Tail = Node;
			m_Count++;

			return Node;
		}

		internal TokenListNode Prepend( Token Value )
		{
			// Make a token node to hold the given token
			TokenListNode Node = new TokenListNode( Value, this );

			// An empty list has a null tail, so the first prepended node becomes both the tail
			// and, below, the head.
			if ( m_Tail == null )
			{
				m_Tail = Node;
			}
			else
			{
				m_Head.SetPrevious( Node );
				Node.SetNext( m_Head );
			}

			m_Head = Node;
			m_Count++;

			return Node;
		}

		internal TokenListNode InsertBefore( TokenListNode Before, Token Value )
		{
			// Make a token node to hold the given token
			TokenListNode Node = new TokenListNode( Value, this );

			// If Before was the head, the new node becomes the head. The tail is unchanged because
			// Before still follows the new node.
			TokenListNode Previous = Before.Previous;

			Node.SetNext( Before );
			Node.SetPrevious( Previous );
			
			Before.SetPrevious( Node );

			if ( Previous != null )
			{
				Previous.SetNext( Node );
			}
			else
			{
				m_Head = Node;
			}

			m_Count++;

			return Node;
		}

		internal TokenListNode InsertAfter( TokenListNode After, Token Value )
		{
			// Make a token node to hold the given token
			TokenListNode Node = new TokenListNode( Value, this );

			// If After was the tail, the new node becomes the tail. The head is unchanged because
			// After still precedes the new node.
			TokenListNode Next = After.Next;

			Node.SetNext( Next );
			Node.SetPrevious( After );
			
			After.SetNext( Node );

			if ( Next != null )
			{
				Next.SetPrevious( Node );
			}
			else
			{
				m_Tail = Node;
			}

			m_Count++;

			return Node;
		}

		internal void Remove( TokenListNode Node )
		{
			// Ensure the node is not null
			if ( Node == null )
			{
				throw new Exception( "Attempt to remove null node" );
			}
			// Ensure this node is not the last and unlinked
			if ( m_Head == null )
			{
				throw new Exception( "Attempt to remove node from empty list" );
			}

			// The neighbours are read before any relinking. The removed node keeps its own
			// Previous and Next links.
			TokenListNode Previous = Node.Previous;
			TokenListNode Next = Node.Next;

			// If this is the only node, then simply collapse
			if ( Node == m_Head && Node == m_Tail )
			{
				m_Head = m_Tail = null;
			}
			else if ( Node == m_Head )
			{
				// When the head or tail is removed, its surviving neighbour has the dangling link
				// cleared, so that the ends of the list stay null.
				m_Head = Next;
				m_Head.SetPrevious( null );
			}
			else if ( Node == m_Tail )
			{
				m_Tail = Previous;
				m_Tail.SetNext( null );
			}
			else
			{
				Next.SetPrevious( Previous );
				Previous.SetNext( Next );
			}

			m_Count--;
		}

		internal TokenListNode First
		{
			get
			{
				return m_Head;
			}
		}
		
		internal TokenListNode Last
		{
			get
			{
				return m_Tail;
			}
		}
	}
}
