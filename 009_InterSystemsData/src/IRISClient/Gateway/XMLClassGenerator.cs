/*
 * Writes an IRIS class definition as export XML into a StringWriter, one element at a time.
 * Callers start with createEmptyClass, add members through the create and define methods, and
 * finish with saveClass or saveAsString. The Object classDef, method and def arguments are never
 * written; all state is the writer plus the closedElement flag. Calls must therefore come in
 * document order and nest correctly, because the class does no tag balancing of its own. Method
 * bodies, formal specs, defaults and comments are wrapped in CDATA sections.
 */
using System;
using System.IO;
using System.Text;

namespace InterSystems.Data.IRISClient.Gateway
{
	internal class XMLClassGenerator
	{
		/// <summary>
		/// Replaced by each createEmptyClass call, so one instance builds one class at a time.
		/// </summary>
		private StringWriter writer;
		/// <summary>
		/// False while a start tag still lacks its '&gt;', e.g. after "&lt;Class name=\"X\"" has
		/// been written; addAttribute relies on this so attributes land inside the tag.
		/// </summary>
		private bool closedElement = true;


		internal void saveMethod(Object method)
		{
			// Closes the element opened by createMethod; defineBody closes Method too, so a method
			// finished with defineBody must not also be passed here.
			endElement("Method");
		}

		/// <summary>
		/// Resets the flag and leaves the Class start tag open, so later attributes could still be
		/// added; the returned handle is the writer itself.
		/// </summary>
		internal Object createEmptyClass(String name)
		{
			writer = new StringWriter();
			closedElement = true;
			startDocument();
			startElement("Export");
			addAttribute("generator", "Cache");
			addAttribute("version", "23");
			startElement("Class");
			addAttribute("name", name);
			return writer;
		}

		internal void addSuper(Object classDef, String name)
		{
			startElement("Super");
			writeElement(name);
			endElement("Super");
		}

		internal void useProcedureBlock(Object classDef, bool yesno)
		{
			startElement("ProcedureBlock");
			if (yesno)
			{
				writeElement('1');
			}
			else
			{
				writeElement('0');
			}
			endElement("ProcedureBlock");
		}

		internal void defineReturnType(Object method, String type)
		{
			startElement("ReturnType");
			writeElement(type);
			endElement("ReturnType");
		}

		internal void defineIsFinal(Object def, bool isFinal)
		{
			startElement("Final");
			if (isFinal)
			{
				writeElement('1');
			}
			else
			{
				writeElement('0');
			}
			endElement("Final");
		}

		internal void defineIsStatic(Object method, bool isStatic)
		{
			startElement("ClassMethod");
			if (isStatic)
			{
				writeElement('1');
			}
			else
			{
				writeElement('0');
			}
			endElement("ClassMethod");
		}

		internal void defineBody(Object method, String body)
		{
			startElement("Implementation");
			startCDATA();
			writeElement(body);
			endCDATA();
			endElement("Implementation");
			// The Method element is closed here, so defineBody must be the last call for a method.
			endElement("Method");
		}

		/// <summary>
		/// Builds an IRIS formal spec, e.g. types {"%String","%Integer"}, names {"a","b"}, byRef
		/// {true,false} and defaults {null,"5"} give "&amp;a:%String,b:%Integer=5". names and byRef
		/// must be at least as long as types, and defaultValues may be null.
		/// </summary>
		internal void defineArguments(Object method, String[] types, String[] names, bool[] byRef, String[] defaultValues)
		{
			StringBuilder strBuff = new StringBuilder();
			for (int i = 0; i < types.Length; i++)
			{
				if (byRef[i])
				{
					strBuff.Append("&");
				}
				strBuff.Append(names[i]);
				strBuff.Append(":");
				strBuff.Append(types[i]);
				if ((defaultValues != null) && (defaultValues[i] != null))
				{
					strBuff.Append("=" + defaultValues[i]);
				}
				if (i != types.Length - 1)
				{
					strBuff.Append(",");
				}
			}
			startElement("FormalSpec");
			startCDATA();
			writeElement(strBuff.ToString());
			endCDATA();
			endElement("FormalSpec");
		}

		/// <summary>
		/// Convenience overload with no by-reference arguments and no defaults; the loop only
		/// restates bool's default of false.
		/// </summary>
		internal void defineArguments(Object method, String[] types, String[] names)
		{
			bool[] byRef = new bool[types.Length];
			for (int i = 0; i < byRef.Length; i++)
			{
				byRef[i] = false;
			}
			String[] defaultValues = new String[types.Length];  // initializes to all null's per C# language spec.

			defineArguments(method, types, names, byRef, defaultValues);
		}

		internal Object createMethod(Object classDef, String name)
		{
			// Leaves the Method start tag open; the caller then adds elements such as ReturnType
			// and FormalSpec and closes it with defineBody or saveMethod.
			startElement("Method");
			addAttribute("name", name);
			return classDef;
		}

		/// <summary>
		/// A "list " or "array " prefix adds a Collection element and is stripped from type, e.g.
		/// "list %Integer" writes Collection "list" and Type "%Integer". Array collections also get
		/// STORAGEDEFAULT=list, and a bare %String gets MAXLEN 10000.
		/// </summary>
		internal Object createProperty(Object classDef, String name, String type)
		{
			startElement("Property");
			addAttribute("name", name);
			if (type.StartsWith("list "))
			{
				type = type.Substring(5);
				startElement("Collection");
				writeElement("list");
				endElement("Collection");
			}
			if (type.StartsWith("array "))
			{
				type = type.Substring(6);
				startElement("Collection");
				writeElement("array");
				endElement("Collection");
				startElement("Parameter");
				// A Parameter that has only attributes is closed by endElement in the
				// "></Parameter>" form.
				this.addAttribute("name", "STORAGEDEFAULT");
				this.addAttribute("value", "list");
				this.endElement("Parameter");
			}
			startElement("Type");
			writeElement(type);
			endElement("Type");
			if (type.Equals("%String"))
			{
				startElement("Parameter");
				this.addAttribute("name", "MAXLEN");
				this.addAttribute("value", "10000");
				this.endElement("Parameter");
			}
			endElement("Property");
			return classDef;
		}

		internal void addDdlAllowed(Object classDef)
		{
			startElement("DdlAllowed");
			writeElement("1");
			endElement("DdlAllowed");
		}

		internal Object createParameter(Object classDef, String name, String val)
		{
			startElement("Parameter");
			addAttribute("name", name);
			startElement("Type");
			writeElement("STRING");
			endElement("Type");
			startElement("Default");
			this.startCDATA();
			writeElement(val);
			endCDATA();
			endElement("Default");
			endElement("Parameter");
			return classDef;
		}

		internal Object createParameter(Object classDef, String name, int val)
		{
			String strVal = Convert.ToString(val);
			startElement("Parameter");
			addAttribute("name", name);
			startElement("Type");
			writeElement("INTEGER");
			endElement("Type");
			startElement("Default");
			startCDATA();
			writeElement(strVal);
			endCDATA();
			endElement("Default");
			endElement("Parameter");
			return classDef;
		}

		internal Object createParameter(Object classDef, String name, bool val)
		{
			String strVal = "true";
			if (!val)
			{
				strVal = "false";
			}
			startElement("Parameter");
			addAttribute("name", name);
			startElement("Type");
			writeElement("BOOLEAN");
			endElement("Type");
			startElement("Default");
			startCDATA();
			writeElement(strVal);
			endCDATA();
			endElement("Default");
			endElement("Parameter");
			return classDef;
		}

		/// <summary>
		/// The declared type and the runtime type of val must agree, e.g. "INTEGER" with a long
		/// value falls through to the exception.
		/// </summary>
		internal Object createClassParameter(Object classDef, string name, object val, string type)
		{
			if (type.Equals("BOOLEAN") && val is bool)
			{
				return createParameter(classDef, name, (bool)val);
			}
			else if (type.Equals("INTEGER") && val is int)
			{
				return createParameter(classDef, name, (int)val);

			}
			else if (type.Equals("STRING") && val is string)
			{
				return createParameter(classDef, name, (string)val);
			}
			else
			{
				throw new Exception("Unsupported parameter type");
			}
		}

		internal void defineSystem(Object def, int val)
		{
			startElement("System");
			// Only 3 and 4 produce content; any other value writes an empty System element.
			if (val == 4)
			{
				writeElement('4');
			}
			else if (val == 3)
			{
				writeElement('3');
			}
			endElement("System");
		}

		/// <summary>
		/// Closes only Class and Export, so every nested element must already be closed; returns a
		/// StringReader over the whole document.
		/// </summary>
		internal Object saveClass(Object classDef)
		{
			endElement("Class");
			endElement("Export");
			writer.Flush();
			return new StringReader(writer.ToString());
		}

		internal String saveAsString(Object classDef)
		{
			endElement("Class");
			endElement("Export");
			writer.Flush();
			return writer.ToString();
		}

		internal Object createIndex(Object classDef, String name, String properties, String type)
		{
			startElement("Index");
			addAttribute("name", name);
			startElement("Properties");
			writeElement(properties);
			endElement("Properties");
			startElement("Type");
			writeElement(type);
			endElement("Type");
			endElement("Index");
			return classDef;
		}

		internal Object createIdKey(Object classDef, String name, String properties)
		{
			startElement("Index");
			addAttribute("name", name);
			startElement("IdKey");
			writeElement("1");
			endElement("IdKey");
			startElement("Properties");
			writeElement(properties);
			endElement("Properties");
			endElement("Index");
			return classDef;
		}

		internal Object createIndex(Object classDef, String name, String properties)
		{
			startElement("Index");
			addAttribute("name", name);
			startElement("Properties");
			writeElement(properties);
			endElement("Properties");
			endElement("Index");
			return classDef;
		}

		/// <summary>
		/// Data values are numbered from 1 in properties order, e.g. {"Name","Age"} gives Value "1"
		/// holding Name and Value "2" holding Age. The DefaultData text is name plus "DefaultData",
		/// while defaultDataLocation becomes the Data element's name attribute.
		/// </summary>
		internal Object createStorage(Object classDef, String name, String[] properties, String dataLocation, String idLocation, String indexLocation, String streamLocation, String defaultDataLocation)
		{
			startElement("Storage");
			addAttribute("name", "Default");
			startElement("Type");
			writeElement("%Library.CacheStorage");
			endElement("Type");
			startElement("DataLocation");
			writeElement(dataLocation);
			endElement("DataLocation");
			startElement("DefaultData");
			writeElement(name + "DefaultData");
			endElement("DefaultData");
			startElement("IdLocation");
			writeElement(idLocation);
			endElement("IdLocation");
			startElement("IndexLocation");
			writeElement(indexLocation);
			endElement("IndexLocation");
			startElement("StreamLocation");
			writeElement(streamLocation);
			endElement("StreamLocation");
			startElement("Data");
			addAttribute("name", defaultDataLocation);
			for (int i = 0; i < properties.Length; i++)
			{
				startElement("Value");
				addAttribute("name", Convert.ToString(i + 1));
				startElement("Value");
				writeElement(properties[i]);
				endElement("Value");
				endElement("Value");
			}
			endElement("Data");
			endElement("Storage");
			return classDef;
		}

		/// <summary>
		/// This overload writes only the storage type; name, properties and defaultDataLocation are
		/// not used.
		/// </summary>
		internal Object createStorage(Object classDef, String name, String[] properties, String defaultDataLocation)
		{
			startElement("Storage");
			addAttribute("name", "Default");
			startElement("Type");
			writeElement("%Library.CacheStorage");
			endElement("Type");
			endElement("Storage");
			return classDef;
		}

		internal Object createComment(Object classDef, System.Collections.Generic.List<String> commentText)
		{
			startElement("UDLText");
			addAttribute("name", "T");
			startElement("Content");
			startCDATA();
			foreach (String leader in commentText)
			{
				// Each entry becomes a "//" comment line ending in "\n"; direct writer access is
				// fine here because startCDATA has already closed the Content tag.
				writer.Write("//" + leader + "\n");
			}
			endCDATA();
			endElement("Content");
			endElement("UDLText");
			return classDef;
		}

		internal Object setSqlTableName(Object classDef, String name)
		{
			startElement("SqlTableName");
			writeElement(name);
			endElement("SqlTableName");
			return classDef;
		}

		internal Object setClassType(Object classDef, String type)
		{
			startElement("ClassType");
			writeElement(type);
			endElement("ClassType");
			return classDef;
		}

		private void addAttribute(String name, String val)
		{
			// Writes name="val" straight into the open start tag, so it must follow startElement
			// before any content or child element.
			writer.Write(" " + name + "=\"" + val + "\"");
		}

		/// <summary>
		/// Completes any pending start tag with '&gt;' first, then begins the new tag on a fresh
		/// CRLF line with its '&gt;' deferred.
		/// </summary>
		private void startElement(String name)
		{
			if (!closedElement)
			{
				writer.Write(">");
				closedElement = true;
			}
			writer.Write("\r\n<" + name);
			closedElement = false;
		}

		private void endElement(String name)
		{
			// If no content followed the start tag, it writes "></name>", so attribute-only
			// elements come out as <X a="b"></X>; name is not checked against the open element.
			if (closedElement)
			{
				writer.Write("</" + name + ">");
			}
			else
			{
				writer.Write("></" + name + ">");
				closedElement = true;
			}
		}

		private void writeElement(String data)
		{
			// Completes a pending start tag before writing text, so content never lands inside the
			// tag.
			if (!closedElement)
			{
				writer.Write(">");
				closedElement = true;
			}
			writer.Write(data);
		}

		private void writeElement(char data)
		{
			if (!closedElement)
			{
				writer.Write(">");
				closedElement = true;
			}
			writer.Write(data);
		}

		private void startCDATA()
		{
			if (!closedElement)
			{
				writer.Write(">");
				closedElement = true;
			}
			writer.Write("<![CDATA[");
		}

		private void endCDATA()
		{
			// Leaves closedElement alone, since startCDATA already completed the enclosing tag.
			writer.Write("]]>");
		}

		private void startDocument()
		{
			writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
		}
	}
}
