/*
 * Builds the text of a Cache class-definition export document in XML by appending markup to a
 * StringWriter in call order. createEmptyClass must come first: it starts a new writer, writes the
 * declaration and opens the Export and Class elements. The define, create and set methods then
 * append child elements, and saveClass or saveAsString closes Class and Export and returns the
 * result. The Object parameters are never read, so all state lives in writer and closedElement.
 * Attribute values and plain text are written verbatim, while bodies, formal specs and parameter
 * defaults go inside CDATA.
 */
using System;
using System.IO;
using System.Text;

namespace InterSystems.Data.CacheClient.Gateway{
    internal class XMLClassGenerator {

        /// <summary>
        /// Replaced by each createEmptyClass, so one instance builds one class at a time.
        /// </summary>
        private StringWriter writer;

        /// <summary>
        /// True when no start tag is waiting for its '&gt;'. startElement leaves "&lt;name" open
        /// for addAttribute, and the next element, text or CDATA closes it first. endElement on a
        /// still-open tag writes "&gt;&lt;/name&gt;". So startElement("Super"), writeElement("X"),
        /// endElement("Super") produce CRLF then "&lt;Super&gt;X&lt;/Super&gt;".
        /// </summary>
        private bool closedElement = true;

        /// <summary>
        /// Closes the Method element left open by createMethod. defineBody also closes it, so each
        /// method should end with exactly one of the two.
        /// </summary>
        internal void saveMethod(Object method) {
            endElement("Method");
        }
        
        /// <summary>
        /// The Class start tag stays open after its name attribute, so later calls nest inside it.
        /// The returned writer is what callers pass back as classDef.
        /// </summary>
        internal object createEmptyClass(string name) {
            writer = new StringWriter();
            closedElement = true;
            startDocument();
            startElement("Export");
            addAttribute("generator","Cache");
            addAttribute("version", "23");
            startElement("Class");
            addAttribute("name",name);
            return writer;
        }

        internal void addSuper(Object classDef,string name) {
            startElement("Super");
            writeElement(name);
            endElement("Super");
        }
        
        internal void useProcedureBlock(Object classDef, bool yesno) {
            startElement("ProcedureBlock");
            if (yesno) {
                writeElement('1');
            } else {
                writeElement('0');
            }
            endElement("ProcedureBlock");
        }

        internal void defineReturnType(Object method,string type) {
            startElement("ReturnType");
            writeElement(type);
            endElement("ReturnType");
        }
        
        internal void defineIsFinal(Object def, bool isFinal) {
            startElement("Final");
            if (isFinal) {
                writeElement('1');
            } else {
                writeElement('0');
            }
            endElement("Final");
        }
        
        internal void defineIsStatic(Object method,bool isStatic) {
            startElement("ClassMethod");
            if (isStatic) {
                writeElement('1');
            } else {
                writeElement('0');
            }
            endElement("ClassMethod");
        }
        
        /// <summary>
        /// The body is written raw inside CDATA, so it must not contain "]]&gt;", which would end
        /// the section early.
        /// </summary>
        internal void defineBody(Object method, string body) {
            startElement("Implementation");
            startCDATA();
            writeElement(body);
            endCDATA();
            endElement("Implementation");
            endElement("Method");
        }
        
        
        /// <summary>
        /// Builds comma-separated "name:type" entries, with '&amp;' for by-reference and "=default"
        /// when a default is given. For example, names {"a","b"}, types {"%Integer","%String"},
        /// byRef {true,false} and defaults {null,"5"} give "&amp;a:%Integer,b:%String=5". The other
        /// arrays must have at least types.Length entries.
        /// </summary>
        internal void defineArguments(Object method, string[] types, string[] names, Boolean[] byRef, string[] defaultValues) {
            StringBuilder str = new StringBuilder();
            for (int i = 0; i < types.Length; i++) {
                if (byRef[i]) {
                    str.Append("&");
                }
                str.Append(names[i]);
                str.Append(":");
                str.Append(types[i]);
                if ((defaultValues!=null)&&(defaultValues[i]!=null)) {
                    str.Append("="+defaultValues[i]);
                }
                if (i != types.Length - 1) {
                    str.Append(",");
                }
            }
            startElement("FormalSpec");
            startCDATA();
            writeElement(str.ToString());
            endCDATA();
            endElement("FormalSpec");
        }

        
        /// <summary>
        /// Leaves the Method element open, so ReturnType, FormalSpec, ClassMethod and similar
        /// elements written next land inside it.
        /// </summary>
        internal object createMethod(Object classDef, string name) {
            startElement("Method");
            addAttribute("name",name);
            return classDef;
        }
        
        internal object createParameter(Object classDef, string name, string val) {
            startElement("Parameter");
            addAttribute("name",name);
            startElement("Type");
            writeElement("STRING");
            endElement("Type");
            startElement("Default");
            startCDATA();
            writeElement(val);
            endCDATA();
            endElement("Default");
            endElement("Parameter");
            return classDef;
        }
        
        internal object createParameter(Object classDef, string name, int val) {
            string strVal = Convert.ToString(val);
            startElement("Parameter");
            addAttribute("name",name);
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

        /// <summary>
        /// The default is written as lowercase "true" or "false", unlike the '1'/'0' flags used for
        /// Final and ClassMethod.
        /// </summary>
        internal object createParameter(Object classDef, string name, Boolean val) {
            string strVal="true";
            if (!(val)) {
                strVal="false";
            }
            startElement("Parameter");
            addAttribute("name",name);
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
        /// The type label and the runtime type must agree. ("INTEGER", 5) writes an integer
        /// parameter, but ("INTEGER", 5L) throws because a boxed long is not Int32.
        /// </summary>
        internal object createClassParameter(Object classDef, string name, Object val, string type) {
            if (type.Equals("BOOLEAN") && val is System.Boolean) {
                return createParameter(classDef, name, (bool) val);
            
            } else if (type.Equals("INTEGER") && val is System.Int32) {
                return createParameter(classDef, name, (int) val);
                
            } else if (type.Equals("STRING") && val is System.String) {
                return createParameter(classDef, name, (string) val);
                
            } else {
                throw new System.Exception("Unsupported parameter type");
            }
        }

        /// <summary>
        /// Only 3 and 4 produce content. Any other value leaves an empty
        /// "&lt;System&gt;&lt;/System&gt;".
        /// </summary>
        internal void defineSystem(Object def, int val) {
            startElement("System");
            if (val == 4) {
                writeElement('4');
            } else if (val == 3) {
                writeElement('3'); 
            }
            endElement("System");
        }
        
        /// <summary>
        /// saveClass and saveAsString both close Class and Export, so only one of them should be
        /// called per class. This one wraps the finished text in a StringReader.
        /// </summary>
        internal object saveClass(Object classDef) {
            endElement("Class");
            endElement("Export");
            writer.Flush();
            return new StringReader(writer.ToString());
        }
        
        internal string saveAsString(Object classDef) {
            endElement("Class");
            endElement("Export");
            writer.Flush();
            return writer.ToString();
        }
        
        
        /// <summary>
        /// Every argument is passed by value, and the all-null defaults array adds no "=" parts.
        /// </summary>
        internal void defineArguments(Object method, string[] types, string[] names) {
            Boolean[] byRef = new Boolean[types.Length];
            for (int i = 0; i < byRef.Length; i++) {
                byRef[i] = false;
            }
            string[] vals = new String[types.Length];
            defineArguments(method, types, names, byRef, vals);
        }
        
        /// <summary>
        /// A "list " or "array " prefix is stripped and turned into a Collection element, and the
        /// array form also adds a STORAGEDEFAULT parameter. For example, "list %String" writes
        /// Collection list, Type %String and, because the rest is exactly "%String", MAXLEN 10000.
        /// </summary>
        internal object createProperty(Object classDef, string name, string type) {
            startElement("Property");
            addAttribute("name",name);
            if (type.StartsWith("list ")) {
                type = type.Substring(5);
                startElement("Collection");
                writeElement("list");
                endElement("Collection");
            }
            if (type.StartsWith("array ")) {
                type = type.Substring(6);
                startElement("Collection");
                writeElement("array");
                endElement("Collection");
                startElement("Parameter");
                addAttribute("name","STORAGEDEFAULT");
                addAttribute("value","list");
                endElement("Parameter");
            }
            startElement("Type");
            writeElement(type);
            endElement("Type");
            if (type.Equals("%String")) {
                startElement("Parameter");
                addAttribute("name","MAXLEN");
                addAttribute("value","10000");
                endElement("Parameter");
            }
            endElement("Property");
            return classDef;
        }
        
        internal void addDdlAllowed(Object classDef) {
            startElement("DdlAllowed");
            writeElement("1");
            endElement("DdlAllowed");
        }
        
        internal object createIndex(Object classDef,string name, string properties, string type) {
            startElement("Index");
            addAttribute("name",name);
            startElement("Properties");
            writeElement(properties);
            endElement("Properties");
            startElement("Type");
            writeElement(type);
            endElement("Type");
            endElement("Index");
            return classDef;
        }

        /// <summary>
        /// Like createIndex, but marks the index as the IdKey before listing its properties.
        /// </summary>
        internal object createIdKey(Object classDef,string name, string properties) {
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

        internal object createIndex(Object classDef, string name, string properties) {
            startElement("Index");
            addAttribute("name", name);
            startElement("Properties");
            writeElement(properties);
            endElement("Properties");
            endElement("Index");
            return classDef;
        }

        /// <summary>
        /// Each property becomes a nested Value element numbered from 1, so properties {"A","B"}
        /// yield Value name="1" holding A and Value name="2" holding B. DefaultData is name plus
        /// "DefaultData".
        /// </summary>
        internal object createStorage(Object classDef, string name, string[] properties,  
                                string dataLocation, string idLocation, string indexLocation,
                                     string streamLocation, string defaultDataLocation) {

            startElement("Storage");
            addAttribute("name","Default");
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
            addAttribute("name",defaultDataLocation);

            for (int i=0; i<properties.Length; i++) {
                startElement("Value");
                addAttribute("name",Convert.ToString(i+1));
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
        /// Writes only a Default storage of type %Library.CacheStorage.
        /// </summary>
        internal object createStorage(Object classDef, string name, string[] properties, 
                                     string defaultDataLocation) {
            startElement("Storage");
            addAttribute("name","Default");
            startElement("Type");
            writeElement("%Library.CacheStorage");
            endElement("Type");
            endElement("Storage");
            return classDef;
        }

        internal object setSqlTableName(Object classDef, string name) {
            startElement("SqlTableName");
            writeElement(name);
            endElement("SqlTableName");
            return classDef;
        }
        
        internal object setClassType(Object classDef, string type) {
            startElement("ClassType");
            writeElement(type);
            endElement("ClassType");
            return classDef;
        }       

        /// <summary>
        /// Must directly follow startElement or another addAttribute while the start tag is still
        /// open; otherwise the text lands in element content. The value is placed inside double
        /// quotes as given.
        /// </summary>
        void addAttribute(string name,string val) {
            writer.Write(" "+ name+"=\"" + val + "\"" );
        }

        void startElement(string name) {
            if (!closedElement) {
                writer.Write(">");
                closedElement = true;
            }
            writer.Write("\r\n<" + name);
            closedElement = false;
        }

        void endElement(string name) {
            if (closedElement) {
                writer.Write("</" + name + ">");
            } else {
                writer.Write("></" + name + ">");
                closedElement = true;
            }

        }

        void writeElement(string data) {
            if (!closedElement) {
                writer.Write(">");
                closedElement = true;
            }
            writer.Write(data);
        }
        
        void writeElement(char data) {
            if (!closedElement) {
                writer.Write(">");
                closedElement = true;
            }
            writer.Write(data);
        }

        
        void startCDATA() {
            if (!closedElement) {
                writer.Write(">");
                closedElement = true;
            }
            writer.Write("<![CDATA[");
        }

        /// <summary>
        /// Leaves closedElement untouched, since startCDATA already closed the start tag.
        /// </summary>
        void endCDATA() {
            writer.Write("]]>");
        }
        
        void startDocument() {
            writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        }

    }
}
