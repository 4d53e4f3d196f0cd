/*
 * Keeps XML documents under string keys for a test record. Pairs is the XML-serializable view of
 * the map, while GetAsMemoryStream and Set move single documents out and in as streams; changes
 * through Pairs or Set call Volatilize. Clone copies the hashtable itself, so a clone has its own
 * key set but shares the document objects.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Agilent.B1500.ObjectModels;
using Agilent.B1500.Test.Products.ServiceInterface;

#region Namespace Agilent.B1500.Test.Products

namespace Agilent.B1500.Test.Products
{
	// * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * *

	[XmlRoot("XmlAppendixMap", Namespace = "Agilent.B1500.Test.Products")]
	public class XmlAppendixMap :
		VolatileObject,
		IXmlAppendixMap
	{
		public XmlAppendixMap()
		{
			this.map = new Hashtable();							// Hashtable
		}

		protected XmlAppendixMap( XmlAppendixMap x )
			: base( x )
		{
			this.map = (Hashtable)x.map.Clone();				// Hashtable
		}

		[XmlArrayItem( typeof( Pair ) )]
		public Pair[] Pairs
		{
			get
			{
				// Entries come out in the hashtable's own order, not in insertion order.
				DictionaryEntry[] entries = new DictionaryEntry[this.map.Count];
				this.map.CopyTo( entries, 0 );

				Pair[] array = new Pair[entries.Length];
				for (int i = 0; i < entries.Length; i++) {
					array[i] = new Pair(
						(string)entries[i].Key,
						(XmlDocument)entries[i].Value );
				}
				return array;
			}
			set
			{
				// A null array throws ArgumentNullException and a null element ArgumentException;
				// a key repeated later in the array overwrites the earlier document.
				Throw.ForNullItem( value );

				this.map.Clear();

				foreach (Pair pair in value) {
					this.map[pair.Key] = pair.Dom;
				}

				this.Volatilize();
			}
		}

		public int Count
		{
			get { return this.map.Count; }
		}

		public override object Clone()
		{
			return new XmlAppendixMap( this );
		}

		public string[] GetKeys()
		{
			string[] array = new string[this.map.Keys.Count];
			this.map.Keys.CopyTo( array, 0 );

			return array;
		}

		/// <summary>
		/// A missing key gives an empty stream instead of an exception; otherwise the document is
		/// saved and the stream rewound so the caller reads from the start.
		/// </summary>
		public MemoryStream GetAsMemoryStream( string key )
		{
			MemoryStream ms = new MemoryStream();

			if (!this.map.Contains( key )) {
				return ms;
			}

			XmlDocument dom = (XmlDocument)this.map[key];
			dom.Save( ms );

			ms.Position = 0;			// Set the strea,'s position to the beginning
			return ms;
		}

		public void Set( string key, MemoryStream ms )
		{
			Throw.ForNull( key );
			Throw.ForNull( ms );

			XmlDocument dom = CreateDom();

			// Loading starts at the beginning whatever the caller's position was; with no resolver
			// set, external references in the document are not fetched.
			ms.Position = 0;
			dom.XmlResolver = null;
			// A new document replaces the key's one only once loaded, so clones sharing the old
			// document keep it and a failed load leaves it as it was.
			dom.Load( ms );

			this.map[key] = dom;

			this.Volatilize();
		}

		#region Implementation of Pair class

		[XmlRoot( "Pair", Namespace = "Agilent.B1500.Test.Products.XmlAppendixMap" )]
		public class Pair
		{
			public Pair()
				: this( null, null )
			{
			}

			/// <summary>
			/// A null key or document becomes an empty string or a new empty document, so
			/// serialized pairs never hold nulls.
			/// </summary>
			public Pair( string key, XmlDocument dom )
			{
				this.key = key == null ? string.Empty : key;	// string
				this.dom = dom == null ? CreateDom() : dom;		// XmlDocument
			}

			public string Key
			{
				get { return this.key; }
				set { this.key = value == null ? string.Empty : value; }
			}

			public XmlDocument Dom
			{
				get { return this.dom; }
				set { this.dom = value == null ? CreateDom() : value; }
			}

			private string key;
			private XmlDocument dom;
		}

		#endregion

		#region Implementation Data of Member Variables
		private Hashtable map;

		#endregion Implementation Data

		private static XmlDocument CreateDom()
		{
			return new XmlDocument();
		}
	}
	
	// * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * * *
}

#endregion
