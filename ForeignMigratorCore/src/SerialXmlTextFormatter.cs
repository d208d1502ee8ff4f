using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;

namespace ForeignMigratorCore
{    
    /// <summary>
    /// A text formatter that serializes an object into an XML stream.
    /// </summary>
    public class SerialXmlTextFormatter
    {
        public const string stringTypeConst = "System.String";
		public const string int64TypeConst = "System.Int64";
		public const string fieldNameConst = "fieldName";
		public const string dumpConst = "dump";
        /// <summary>
        /// This class is a helper for reading process. It presents the object of specified type with 
        /// "field" name in his parent.
        /// Object with field name is a part of embedded class member.
        /// </summary>
        private class ObjectDescription
        {   
            public object obj;
            public string fieldName;

            /// <summary>
            /// Initializes a new instance of the <see cref="ObjectDescription"/> class.
            /// </summary>
            /// <param name="obj">The object.</param>
            /// <param name="fieldName">Name of the field.</param>
            public ObjectDescription(object obj, string fieldName)
            {
                this.obj = obj;
                this.fieldName = fieldName;
            }
        }

        private ArrayList embeddedTypes;
        private ArrayList returnableTypes;
		private XmlTextWriter writer;
		private XmlTextReader reader;
        private ReadCallback readCallback;
        private string assemblyName;
        private string nameSpace;	
		private ArrayList openedElements;
        	
		/// <summary>
		/// Initializes a new instance of the <see cref="SerialXmlTextFormatter"/> class.
		/// </summary>
		/// <param name="readCallback">The read callback.</param>
		/// <param name="assemblyName">Name of the assembly.</param>
		/// <param name="nameSpace">The name space.</param>
        public SerialXmlTextFormatter(ReadCallback readCallback, string assemblyName, string nameSpace)
        {
            this.readCallback = readCallback;
            this.assemblyName = assemblyName;
            this.nameSpace = nameSpace;
            embeddedTypes = new ArrayList();
            returnableTypes = new ArrayList();
			openedElements = new ArrayList(); 
		}

		/// <summary>
		/// Adds the embedded type.
		/// </summary>
		/// <param name="type">The type.</param>
        public void AddEmbeddedType(string type)
        {
            embeddedTypes.Add(type);
        }

		/// <summary>
		/// Adds the returnable type.
		/// </summary>
		/// <param name="type">The type.</param>
		public void AddReturnableType(string type)
		{
			returnableTypes.Add(type);
		}

		/// <summary>
		/// Begins the write to specified stream.
		/// </summary>
		/// <param name="stream">The stream.</param>
		public void BeginWrite(Stream stream)
        {
			if (stream == null)
			{
				throw new ArgumentNullException("Stream");
			}
			
			// A null encoding writes UTF-8 without an encoding declaration.
			writer = new XmlTextWriter(stream, null);
			writer.Formatting = Formatting.Indented;
			// Every object written between BeginWrite and EndWrite sits under this single dump
			// root element.
			writer.WriteStartElement(dumpConst);			
        }
        
		/// <summary>
        /// Ends the writing to stream.
        /// </summary>
        public void EndWrite()
        {
			if (writer == null)
			{
			    throw new NullReferenceException("XmlTextWriter");		
			}

			// Closes the dump root; any object element still open must be closed first, e.g. by
			// ForceEndWrite.
			writer.WriteEndElement();
			writer.Flush();
        }

		/// <summary>
		/// Begins the writing the specified object.
		/// </summary>
		/// <param name="obj">The object.</param>
		public void BeginWriteObject(Object obj)
        {	
			if (obj == null)
			{
				throw new ArgumentNullException("object");
			}
			
			if (writer == null)
			{
			    throw new NullReferenceException("XmlTextWriter");		
			}
			
			writer.WriteStartElement(obj.GetType().Name);
			// Tracks open elements so ForceEndWrite can close them in reverse order after a
			// failure.
			openedElements.Add(obj);

			// Attributes must be written while the start tag is still open, before any child
			// element.
			WriteAttributes(obj);
        }

		/// <summary>
		/// Ends the write of specified objec.
		/// </summary>
		/// <param name="obj">The object.</param>
		public void EndWriteObject(Object obj)
        {
			if (obj == null)
			{				
				throw new ArgumentNullException("object");
			}

			// Embedded fields go out as child elements, so they are written just before this
			// element closes.
			WriteEmbeddedFields(obj);
			writer.WriteEndElement();
			writer.Flush();
			
			// ArrayList.Remove takes the first equal entry, so an object opened twice is removed
			// in opening order.
			openedElements.Remove(obj);
        }

        /// <summary>
        /// Forces to end write openrer operations.
        /// </summary>
        public void ForceEndWrite()
        {
            while (openedElements.Count > 0)
            {
                // Closes the most recently opened object first, keeping the XML nesting valid.
                object obj = openedElements[openedElements.Count - 1];
                string msg = string.Format("SerialXmlTextFormatter: force write end element for object {0}", obj);
				FileLog.AddLog(msg);
                EndWriteObject(obj);
            }
        }

        /// <summary>
		/// Writes specified object.
		/// </summary>
		/// <param name="obj">The object.</param>
		public void WriteObject(Object obj)
		{	
			BeginWriteObject(obj);
			EndWriteObject(obj);
        }

        /// <summary>
        /// Reads specified from stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        public void Read(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("Stream");
            }

            this.reader = new XmlTextReader(stream);
            reader.WhitespaceHandling = WhitespaceHandling.None;
            if (reader.Read())
            {
                reader.MoveToContent();

                // A document whose root is not dump is read no further.
                if (reader.Name == dumpConst)
                {
                    ArrayList objectsStack = new ArrayList();       // object stack for initialize embedded fields
                    // The dump root is itself passed through type lookup and the callback; if that
                    // returns false the whole content is skipped.
                    if (this.BeginReadObject(objectsStack))
                    {
                        bool skipRead = false;
                        // After ReadInnerXml the reader already stands on the next node, so the
                        // next Read is skipped once to avoid losing it.
                        while (skipRead || reader.Read())
                        {
                            skipRead = false;
                            switch (reader.NodeType)
                            {
                                case XmlNodeType.Element:
                                    {
                                        bool isObject = this.BeginReadObject(objectsStack);
                                        if (!isObject)
                                        {
                                            reader.ReadInnerXml();
                                            skipRead = true;    // reader already stands on the next node
                                            break;
                                        }

                                        // A self-closing element produces no EndElement node, so
                                        // its object is ended here.
                                        if (reader.IsEmptyElement)
                                        {
                                            EndReadObject(objectsStack);
                                        }
                                    }
                                    break;
                                case XmlNodeType.EndElement:
                                    {
                                        EndReadObject(objectsStack);
                                    }
                                    break;
                            }
                        }
                        // Ends the object begun for the root after the loop runs out of nodes.
                        EndReadObject(objectsStack);
                    }
                    else
                    {
                        reader.ReadInnerXml();
                    }
                }
            }
        }
        
        /// <summary>
        /// Begins the read specified object.
        /// </summary>
        /// <param name="objects">The objects stack..</param>
        public bool BeginReadObject(ArrayList objects)
        {
            StringDictionary attrs = this.ReadCurrentAttributes();

            // The tag name is resolved as nameSpace.TagName in the configured assembly, so tags
            // map to type names in one namespace.
            string typeName = this.nameSpace + "." + reader.Name + "," + assemblyName;
            Type type = null;
            try
            {
                type = Utilities.GetTypeByAssemblyQualifiedName(typeName, true);
            }
            catch (Exception ex)
            {
                Logger.Logger.Warning(string.Format("Cannot get type corresponding <{0}> tag. Skip section.", reader.Name), 
                    ex.Message);
                return false;   // skip this type
            }

            object obj = null; 
            try
            {
                // Try to call constructor if exists
                obj = Activator.CreateInstance(type);
            }
            catch (MissingMethodException)
            {
                // Create unititialized object
                obj = FormatterServices.GetUninitializedObject(type);
            }

            this.ReadFromAttributes(obj, attrs);

            // An element carrying fieldName is assigned into that public field of the object on
            // top of the stack; a field the type no longer has is skipped.
            if (objects.Count > 0 && attrs.ContainsKey(fieldNameConst))
            {
                // initialize the emdedded member
                ObjectDescription od = (ObjectDescription)objects[objects.Count - 1];
                FieldInfo fi = od.obj.GetType().GetField(attrs[fieldNameConst]);
                if (fi != null)
                    fi.SetValue(od.obj, obj);
            }

            bool stop = false;
            if (this.readCallback != null)
            {
                // Embedded members are not reported to the callback unless their tag is a
                // returnable type; stop then stays false and nothing is pushed.
                if (attrs.ContainsKey(fieldNameConst) && !returnableTypes.Contains(reader.Name))
                {
                    // Object is a embedded member - client cann't process it.
                    // So we don't need callback if client add the type to returnable list.

                    // if client already knows about this part of object, hi can say to skip it
                    // suppling false flag.
                }
                else
                {
                    stop = this.readCallback(obj, ReadStage.Begin);
                    if (stop == true)
                    {
                        // Only objects the callback accepts are pushed; attrs lookup gives null
                        // for a missing fieldName, marking a top-level object.
                        objects.Add(new ObjectDescription(obj, attrs[fieldNameConst]));
                    }
                }
            }
            return stop;
        }

        /// <summary>
        /// Ends the read specified object.
        /// </summary>
        public void EndReadObject(ArrayList objects)
        {
            if (objects.Count > 0)
            {
                ObjectDescription od = (ObjectDescription)objects[objects.Count - 1];

                if (this.readCallback != null)
                {
                    // Embedded, non-returnable objects on the stack get no End callback and are
                    // never popped here.
                    if (od.fieldName != null && !returnableTypes.Contains(od.obj.GetType().Name))
                    {
                    }
                    else
                    {
                        this.readCallback(od.obj, ReadStage.End);
                        objects.Remove(od);
                    }
                }
            }
        }


        #region MISC

        /// <summary>
        /// Reads current attributes.
        /// </summary>
        /// <returns>
        /// <see cref="StringDictionary"/> collection.
        /// </returns>
        private StringDictionary ReadCurrentAttributes()
        {
            StringDictionary attributes = new StringDictionary();
            if (reader.NodeType == XmlNodeType.Element)
            {
                while (reader.MoveToNextAttribute())
                {
                    attributes[reader.Name] = reader.Value;    
                }

                // Returns the reader to the element so its Name and IsEmptyElement refer to the
                // element again.
                reader.MoveToElement();
            }
            return attributes;
        }

        /// <summary>
        /// Catches the field change.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <param name="field">The field.</param>
        private void catchFieldChange(object obj, FieldInfo field)
        {
            if (obj != null)
            {
                ICatchFieldChange catcher = obj as ICatchFieldChange;
                if (catcher != null)
                {
                    catcher.FieldChanged(field.Name);
                }
            }
        }

        /// <summary>
        /// Reads the specified node with respective object fields.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <param name="attributes">The attributes.</param>
        private void ReadFromAttributes(object obj, StringDictionary attributes)
        {
            FieldInfo[] fis = obj.GetType().GetFields(BindingFlags.Public|
                                                      BindingFlags.SetField|
                                                      BindingFlags.Instance);
        
            foreach (FieldInfo fi in fis)
            {
                try
                {
                    // Only public string and Int64 fields are restored from attributes; every
                    // other field type is ignored.
                    if (fi.FieldType.ToString() == stringTypeConst)
                    {
                        if (attributes[fi.Name] != null)
                        {
                            fi.SetValue(obj, attributes[fi.Name]);
                            catchFieldChange(obj, fi);
                        }
                    }
                    else if (fi.FieldType.ToString() == int64TypeConst)
                    {
                        if (attributes[fi.Name] != null)
                        {
                            fi.SetValue(obj, System.Convert.ToInt64(attributes[fi.Name]));
                            catchFieldChange(obj, fi);
                        } 
                    }
                }
                catch (Exception ex)
                {
                    InvalidOperationException ex2 = new InvalidOperationException(obj.GetType().Name + ": invalid attribute " + fi.Name, ex);
                    // A badly formatted number is passed on as more than a warning; other failures
                    // are passed on as warnings only.
                    bool warningOnly = !(ex is System.FormatException);
                    Msc.HandleException(ex2, !warningOnly, true);
                }
            }
        }
        
		/// <summary>
		/// Writes the object attributes.
		/// </summary>
		/// <param name="obj">The object.</param>
		private void WriteAttributes(Object obj)
        {  							
            FieldInfo[] fis = obj.GetType().GetFields(BindingFlags.Public|
                                                      BindingFlags.GetField|
                                                      BindingFlags.Instance);			
			
			foreach (FieldInfo fi in fis)
			{
				object value = fi.GetValue(obj);
				if (value != null)
				{
					if (fi.FieldType.ToString() == stringTypeConst)
					{
						string str = (string)value;
						// Empty strings are not written, so on reading the field keeps its default
						// rather than becoming empty.
						if (str.Length != 0)
						{
							writer.WriteAttributeString(fi.Name, str);
						}
						continue;
					}
					else if (fi.FieldType.ToString() == int64TypeConst)
					{
						// Int64 values are written with the default conversion and read back with
						// Convert.ToInt64, so both sides use the same rules.
						writer.WriteAttributeString(fi.Name, System.Convert.ToString(fi.GetValue(obj)));
						continue;
					}
				}
			}
        }
		
        /// <summary>
        /// Writes the embedded fields.
        /// </summary>
        /// <param name="obj">The object.</param>
        public void WriteEmbeddedFields(Object obj)
        {
            FieldInfo[] fis = obj.GetType().GetFields();
			foreach (FieldInfo fi in fis)
            {				
					// Embedded types are matched by the field type's short name, as registered
					// through AddEmbeddedType.
					if (embeddedTypes.Contains(fi.FieldType.Name))
					{
						object field = fi.GetValue(obj);
						if (field != null)
						{
							BeginWriteObject(field);
							// The fieldName attribute follows BeginWriteObject while the start tag
							// is still open, so the reader knows which parent field to fill.
							writer.WriteAttributeString(fieldNameConst, fi.Name); 
							EndWriteObject(field);
						}						 
					}
				}
        }

        #endregion
    }

}
