/*
 * Reads JSON metadata text into a tree of MetaDataItem nodes. Objects keep scalar members in info
 * and nested members in links; arrays keep scalar elements in arrayOfItems and nested objects or
 * arrays in arrayOfMDI. GetNextToken splits the text into quoted strings, bare literals starting
 * with t, f, n or a digit, and single punctuation characters. ParseJSON walks these tokens with a
 * stack of open containers, tracking the pending key and whether a colon has been seen. After
 * parsing, topNode is the node that was current last, and the accessors read its info entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace InterSystems.XEP.Metadata
{
	public class Parser
	{
		public class MetaDataItem
		{
			public string type = "object";
			public Dictionary<string, string> info;
			public Dictionary<string, MetaDataItem> links;
			public List<string> arrayOfItems;
			public List<MetaDataItem> arrayOfMDI;

			public MetaDataItem()
			{
				info = new Dictionary<string, string>();
				links = new Dictionary<string, MetaDataItem>();
				arrayOfItems = new List<string>();
				arrayOfMDI = new List<MetaDataItem>();
			}
		}

		private StringReader reader;
		private StringBuilder buffer;

		public MetaDataItem topNode;
		private bool processed;
		private Stack<MetaDataItem> objectStack;
		private Stack<MetaDataItem> arrayStack;

		public Parser(string JSON)
		{
			this.reader = new StringReader(JSON);
			this.buffer = new StringBuilder();
			this.processed = false;
			objectStack = new Stack<MetaDataItem>();
			arrayStack = new Stack<MetaDataItem>();
			topNode = new MetaDataItem();
		}

		/// <summary>
		/// IOException from parsing becomes an XEPException; other exceptions are caught and
		/// printed inside ParseJSON.
		/// </summary>
		public static Parser Parse(string JSON)
		{
			Parser metadata = new Parser(JSON);
			try
			{
				metadata.ParseJSON();
			}
			catch (IOException)
			{
				throw new XEPException(XEPMessage.XEP_SCHEMA_LOADER_PARSE_ERROR);
			}
			return metadata;
		}

		/// <summary>
		/// Only scalar info members count, so a node holding nothing but nested links still reports
		/// empty.
		/// </summary>
		public bool IsEmpty()
		{
			return topNode.info.Count < 1;
		}
		
		public string GetInfo(string label)
		{
			if ( !topNode.info.ContainsKey(label) ) return null;
			return topNode.info[label];
		}
		
		/// <summary>
		/// Unlike GetInfo, these indexers throw KeyNotFoundException when the key is absent.
		/// </summary>
		public string GetTimestamp()
		{
			return topNode.info["importTimestamp"];
		}

		public string GetName()
		{
			return topNode.info["name"];
		}

		public string GetNamespace()
		{
			return topNode.info["namespace"];
		}

		/// <summary>
		/// Returns one token per call: the text between double quotes, a bare literal, a single
		/// non-space character, an empty string for a space, or null at end of input.
		/// </summary>
		private string GetNextToken()
		{
			int c;
			char ch;
			string value = "";
			if ( ( c = reader.Read() ) !=-1 ) {
				ch = ((char) c);
				if (ch == '\"')
				{
					// Characters are collected up to the next double quote, which is consumed but
					// not kept.
					ch = ((char) reader.Read() );
					while (!( ch == '\"' ) )
					{
						buffer.Append(ch);
						ch = ((char) reader.Read() );
					}
					value = buffer.ToString();
					buffer.Remove(0, buffer.Length);
				}
				else if ( ch == 't' || ch == 'f' || ch == 'n' ||
				 ch == '0' || ch == '1' || ch == '2' || ch == '3' || ch == '4' || 
				 ch == '5' || ch == '6' || ch == '7' || ch == '8' || ch == '9')
				{
					buffer.Append(ch);
					// Peek leaves the terminating comma, bracket, brace or space in the reader so
					// it becomes the next token; e.g. 12,} yields "12" and then ",".
					ch = ((char) reader.Peek() );
					while ( !((ch == ',') || (ch == ']') || (ch == '}') || (ch == ' ')))
					{
						ch = ((char) reader.Read() );
						buffer.Append(ch);
						ch = ((char) reader.Peek() );
					}
					value = buffer.ToString().Replace("\\s", "");
					buffer.Remove(0, buffer.Length);
				}
				else if ( ch != ' ')
				{
					return ch + "";
				}
			}
			else
			{
				return null;
			}
			return value;
		}

		private void ParseJSON()
		{
			try
			{
				string token;
				string key = null;
				bool isValueToken = false;

				MetaDataItem currentNode = null;

				// A parser fills its tree only once; later calls return at once.
				if (processed)
				{
					return;
				}

				while ((token = GetNextToken() ) != null)
				{
					if (token.Equals(":"))
					{
						isValueToken = true;
					}
					else if (token.Equals("{"))
					{
						isValueToken = false;
						MetaDataItem newMDItem = new MetaDataItem();
						newMDItem.type = "object";
						// The first object has no parent; later objects attach to the current
						// object under the pending key, or are appended to the current array.
						if ( objectStack.Count != 0 )
						{
							if ( currentNode.type.Equals("object") ) 
							{
								currentNode.links.Add(key, newMDItem);
							}
							else if ( currentNode.type.Equals("array") ) 
							{
								currentNode.arrayOfMDI.Add(newMDItem);
							}
						}
						objectStack.Push(newMDItem);
						currentNode = newMDItem;
					}
					else if (token.Equals("}"))
					{
						objectStack.Pop();
						if (objectStack.Count > 0)
						{
							currentNode = objectStack.Peek();
						}
					}
					else if (token.Equals("["))
					{
						MetaDataItem newMDItem = new MetaDataItem();
						newMDItem.type = "array";
						// An array opened while no container is open sets topNode to whatever node
						// is current at that moment.
						if ( objectStack.Count == 0 ) {
							topNode = currentNode;
						}
						else if ( currentNode.type.Equals("object") )
						{
							currentNode.links.Add(key, newMDItem);
						}
						else if ( currentNode.type.Equals("array") ) 
						{
							currentNode.arrayOfMDI.Add(newMDItem);
						}
						objectStack.Push(newMDItem);
						currentNode = newMDItem;
					}
					else if (token.Equals("]"))
					{
						// Closing an array returns to the enclosing container and drops any
						// pending key and colon state.
						objectStack.Pop();
						currentNode = objectStack.Peek();
						key = null;
						isValueToken = false;
					}
					else if (!token.Equals("{") && !token.Equals("}") 
						&& !token.Equals("{") && !token.Equals("[") 
						&& !token.Equals("]") && !token.Equals(",") 
						&& !token.Equals(" "))
					{
						if (isValueToken)
						{
							if (key != null)
							{
								bool closesObject = false;
								// An empty token here comes from a space or an empty quoted
								// string. Further empty tokens are skipped; if the next real token
								// is a comma or a closing brace, the value is stored as an empty
								// string, and a brace also closes the current object after
								// storing.
								if (token.Equals(""))
								{
									while (token.Equals(""))
									{
										token = GetNextToken();
									}
									if (token.Equals(","))
									{
										token = "";
									}
									else if (token.Equals("}"))
									{
										closesObject = true;
										token = "";
									}
								}
								try
								{
									if (currentNode.type.Equals("object") )
									{
										// Storing a member clears the key and colon flag so the
										// next string is read as a key; array elements keep both,
										// so every scalar before ] is appended.
										currentNode.info.Add(key, token);
										key = null;
										isValueToken = false;
									}
									else if (currentNode.type.Equals("array") )
									{
										currentNode.arrayOfItems.Add(token);
									}
								}
								catch (Exception e)
								{
									// A duplicate key makes Dictionary.Add throw; the trace is
									// printed and parsing continues.
									Console.WriteLine(e.StackTrace);
								}
								if (closesObject)
								{
									objectStack.Pop();
									if (objectStack.Count > 0)
									{
										currentNode = objectStack.Peek();
									}
								}
							}
						}
						else
						{
							// A string outside value position becomes the pending key for the next
							// colon.
							key = token;
						}
					}
				}
				// processed and topNode are set only when the loop ends normally; an exception
				// leaves both as they were.
				processed = true;
				this.topNode = currentNode;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.StackTrace);
			}
		}


	}
}
