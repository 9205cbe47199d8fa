/*
 * Shared base that describes a host to IRIS and writes log entries. _getProperties walks the
 * public instance fields, then the writable public properties. For each member, _getSettingInfo
 * builds a slotted list of name, type, value, required flag, category and description, and skipped
 * members are left out. _getInfo finds the first PEX base class in the inheritance chain, the
 * adapter type for services and operations, and any ClassMetadata strings. The LOG methods name
 * their caller from the stack and log through irisHandle, so irisHandle must be set first.
 */
namespace InterSystems.EnsLib.PEX {
using System;
using System.Reflection;
using InterSystems.Data.IRISClient.ADO;


	public abstract class Common 
	{
		public IRISObject irisHandle;

		internal void _setIrisHandles(IRISObject handleCurrent, IRISObject handlePartner) {
		}

		public IRISList _getProperties() {
			IRISList Settings = new IRISList();
			// A null member value is sent as an empty string.
			String val = "";
			try {
				FieldInfo[] fields = this.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
				for (int i=0; i<fields.Length; i++) {
					String type = fields[i].FieldType.FullName;
					IRISList SettingInfo = _getSettingInfo(fields[i],type);
					if (SettingInfo != null) {
						if (fields[i].GetValue(this)!=null) { val = fields[i].GetValue(this).ToString(); }
						else { val = ""; }
						// Slot 3 holds the current value as text; _getSettingInfo fills slots 1,
						// 2, 4, 5 and 6.
						SettingInfo.Set(3,val);
						Settings.Add(SettingInfo);
					}
				}

				// Properties are read after fields, so every field setting comes before every
				// property setting in the list.
				PropertyInfo[] properties = this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
				for (int i=0; i< properties.Length; i++) {
					if (properties[i].CanWrite) {
						String type = properties[i].PropertyType.FullName;
						IRISList SettingInfo = _getSettingInfo(properties[i],type);
						if (SettingInfo != null) {
							if (properties[i].GetValue(this,null)!=null) { val = properties[i].GetValue(this,null).ToString(); }
            						else { val = ""; }
							SettingInfo.Set(3,val);
							Settings.Add(SettingInfo);
						}
					}
				}
			}
			catch (Exception) {
			}
			// Any exception stops the walk, and the settings gathered so far are returned.
			return Settings;
		}

		/** Process info about the field or property to be included in settings */
		private IRISList _getSettingInfo(MemberInfo fieldOrProp, String dataType) {
			IRISList SettingInfo = new IRISList();
			String PropertyType = "";
			String PropertyName = "";
			bool IsRequired = false;
			String Category = "";
			String Description = "";

			try {
				if (fieldOrProp.DeclaringType.FullName.StartsWith("InterSystems.EnsLib.PEX.")) {
					// ignore inherited fields and properties, like MessageClass, that are managed specially in the UI
					return null;
				}

				PropertyName = fieldOrProp.Name;
				// Int32 and Int64 map to Integer, Single and Double to Numeric, and Boolean to
				// Boolean. Every other type, including Decimal and Int16, is offered as String.
				switch(dataType) {
					case "System.Int32":
					case "System.Int64":
						PropertyType="Integer";
						break;
					case "System.Single":
					case "System.Double":
						PropertyType="Numeric";
						break;
					case "System.Boolean":
						PropertyType="Boolean";
						break;
					case "System.Char":
					case "System.String":
						PropertyType="String";
						break;
					default:
						PropertyType="String";
						break;
				}

    			if (Attribute.IsDefined(fieldOrProp,typeof(FieldMetadataAttribute))) {
					FieldMetadataAttribute fieldMetadataAttribute = (FieldMetadataAttribute) Attribute.GetCustomAttribute(fieldOrProp,typeof(FieldMetadataAttribute));
					if (fieldMetadataAttribute.ExcludeFromSettings) {
						return null;
					}
					IsRequired = fieldMetadataAttribute.IsRequired;
        			Category = fieldMetadataAttribute.Category;
					Description = fieldMetadataAttribute.Description;
					// A non-empty DataType on the attribute replaces the type mapped above.
					if (fieldMetadataAttribute.DataType!=null && fieldMetadataAttribute.DataType!="") {
						PropertyType = fieldMetadataAttribute.DataType;
					}
				}
				else {
					// Without the attribute, these defaults match those of FieldMetadataAttribute.
					IsRequired=false;
					Category="Additional";
					Description="";
				}

				SettingInfo.Set(1,PropertyName);
				SettingInfo.Set(2,PropertyType);
				SettingInfo.Set(4,IsRequired);
				SettingInfo.Set(5,Category);
				SettingInfo.Set(6,Description);
			}
			catch (Exception) {
			}

			// If an exception occurs partway through, the partly filled list is still returned, so
			// the member is still listed.
			return SettingInfo;
   		}

		/** Get information from class metadata annotations to include in production configuration UI */
   		public IRISList _getInfo() {
   			IRISList Info = new IRISList();
   			String Description = "";
   			String InfoURL = "";
   			String IconURL = "";
   			String AdapterClass = "";
   			String BaseClass = "";

   			try {
				Type t;
				t = GetType();
				// The walk starts from the immediate base, and the first type in the PEX namespace
				// wins. For a service derived through a user class, that is BusinessService rather
				// than BusinessHost.
				do {
					t = t.BaseType;
					if (t.FullName.StartsWith("InterSystems.EnsLib.PEX.")) {
						BaseClass = t.FullName;
						break;
					}
            	} while (t!=null);
        		// Only services and operations report an adapter type; a process leaves slot 5
        		// unset.
        		switch (BaseClass) {
					case "InterSystems.EnsLib.PEX.BusinessService":
						AdapterClass = ((InterSystems.EnsLib.PEX.BusinessService) this).getAdapterType();
						break;
					case "InterSystems.EnsLib.PEX.BusinessOperation":
						AdapterClass = ((InterSystems.EnsLib.PEX.BusinessOperation) this).getAdapterType();
						break;
				}

        		if (Attribute.IsDefined(GetType(),typeof(ClassMetadataAttribute))) {
					ClassMetadataAttribute classMetadataAttribute = (ClassMetadataAttribute) Attribute.GetCustomAttribute(GetType(),typeof(ClassMetadataAttribute));
					Description = classMetadataAttribute.Description;
					InfoURL = classMetadataAttribute.InfoURL;
					IconURL = classMetadataAttribute.IconURL;
				}
				Info.Set(1,BaseClass);
				Info.Set(2,Description);
				Info.Set(3,InfoURL);
				Info.Set(4,IconURL);
				// Slot 5 is set only for a non-empty adapter type, so readers must treat it as
				// optional.
				if (AdapterClass!=null && AdapterClass!="") { Info.Set(5,AdapterClass); }
			}
   			catch (Exception) { 
   			}

   			return Info;
   		}

        public void LOGINFO(string message) {
            string classname = null;
            string methodname = null;
            try {
                // Frame 1 is the method that called LOGINFO. If reading it fails, the class and
                // method names stay null and the message is still logged.
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();   // get call stack
                classname = st.GetFrame(1).GetMethod().DeclaringType.Name;
                methodname = st.GetFrame(1).GetMethod().Name;  // get calling method name
            }
            catch {}
            // The entry is written by calling Ens.Util.Log.LogInfo as a class method on the
            // connection behind irisHandle.
            irisHandle.iris.ClassMethodVoid("Ens.Util.Log", "LogInfo", classname, methodname, message);
        }

        /// <summary>
        /// Same caller lookup as LOGINFO, but the entry goes to LogAlert.
        /// </summary>
        public void LOGALERT(string message) {
            string classname = null;
            string methodname = null;
            try {
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();   // get call stack
                classname = st.GetFrame(1).GetMethod().DeclaringType.Name;
                methodname = st.GetFrame(1).GetMethod().Name;  // get calling method name
            }
            catch {}
            irisHandle.iris.ClassMethodVoid("Ens.Util.Log", "LogAlert", classname, methodname, message);
        }

        /// <summary>
        /// Same caller lookup as LOGINFO, but the entry goes to LogWarning.
        /// </summary>
        public void LOGWARNING(string message) {
            string classname = null;
            string methodname = null;
            try {
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();   // get call stack
                classname = st.GetFrame(1).GetMethod().DeclaringType.Name;
                methodname = st.GetFrame(1).GetMethod().Name;  // get calling method name
            }
            catch {}
            irisHandle.iris.ClassMethodVoid("Ens.Util.Log", "LogWarning", classname, methodname, message);
        }

        /// <summary>
        /// Same caller lookup as LOGINFO, but the entry goes to LogError.
        /// </summary>
        public void LOGERROR(string message) {
            string classname = null;
            string methodname = null;
            try {
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();   // get call stack
                classname = st.GetFrame(1).GetMethod().DeclaringType.Name;
                methodname = st.GetFrame(1).GetMethod().Name;  // get calling method name
            }
            catch {}
            irisHandle.iris.ClassMethodVoid("Ens.Util.Log", "LogError", classname, methodname, message);
        }

        /// <summary>
        /// Same caller lookup as LOGINFO, but the entry goes to LogAssert.
        /// </summary>
        public void LOGASSERT(string message) {
            string classname = null;
            string methodname = null;
            try {
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace();   // get call stack
                classname = st.GetFrame(1).GetMethod().DeclaringType.Name;
                methodname = st.GetFrame(1).GetMethod().Name;  // get calling method name
            }
            catch {}
            irisHandle.iris.ClassMethodVoid("Ens.Util.Log", "LogAssert", classname, methodname, message);
        }
	}
}
