/*
 * Saves a TmDataComponent as XML and loads it back: a root element named by GetRootName with
 * header attributes, a FixedData element holding standard and fixed-value properties, and a Table
 * element with one Row element per row. Writing runs WriteFile, Serialize, WriteFixedData and
 * WriteRows, then WriteElement for each value, which picks a converter string, a nested
 * EnvironmentalConditions element, or SOAP text. Reading mirrors this through Deserialize,
 * ReadFixedData, ReadRows and ReadElement, which uses an element's first attribute to choose the
 * SOAP, known-type or string reader. The Version property switches between a header with a type
 * attribute plus derived attributes and the 2.0 layout, which writes calibration fields as
 * separate elements and rebuilds them on read.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Soap;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Data;
using Agilent.TMDeveloper.ComponentModel.Exceptions;
using Agilent.TMDeveloper.ComponentModel.Utility;
using Agilent.TMAdapters.Standard.Properties;

namespace Agilent.TMAdapters.Services.Data
{
	/// <summary>
	/// Provides a base type for all XML-serializer implementations.
	/// </summary>
	/// <remarks>
	/// When constructing this type, you must ensure that its Version is synchronized with its parent
	/// Persistence component. If not, data files could end up being saved in an older version.
	/// </remarks>
	internal abstract class TmDataComponentXmlSerializer : TmDataComponentSerializer
	{
		// (Used by derived classes to write custom header XML attributes)
		protected const string s_typeAttrName = "type";

		/// <summary>
		/// The writer and the reader use the same element and attribute names, so renaming any of
		/// these makes files written before the change unreadable.
		/// </summary>
		private const string s_customTypeName = "customType";
		private const string s_fixedName = "FixedData";
		private const string s_rowName = "Row";
		private const string s_soapName = "soapStream";
		private const string s_tableName = "Table";

		/// <summary>
		/// Writes the custom header attributes of the derived serializer.
		/// </summary>
		protected abstract void WriteCustomAttributes(XmlTextWriter xwriter, TmDataComponent data);

		/// <summary>
		/// Reads the custom header attributes of the derived serializer.
		/// </summary>
		protected abstract void ReadCustomAttributes(XmlTextReader xreader, object data, bool headerAttributesOptional);
			
		// ===================================================================
		// Persistence Framework Interface		
		// ===================================================================

		public override void ReadFile(string filename, TmDataComponent data, bool headerAttributesOptional,
			Func<string, DataNameRedirectionContext, string> nameRedirectionMap)
		{
			// The caller doesn't own this stream, so the finally block closes it whether reading
			// succeeds or fails.
			Stream file = null;
			try
			{
				file = File.OpenRead(filename);
				Deserialize(file, data, headerAttributesOptional, nameRedirectionMap);
			}
			catch (DataComponentSerializationException dcse)
			{
				// A serialization error raised further down keeps its own line, position and stack
				// trace and only gains the file name.
				dcse.Location = filename;
				throw;
			}
			catch (Exception exc)
			{
				// Any other failure, such as a missing file from File.OpenRead, is wrapped, so
				// callers only need to catch DataComponentSerializationException.
				throw new DataComponentSerializationException(exc) { Location = filename };
			}
			finally
			{
				if (file != null)
				{
					file.Close();
				}
			}
		}

		/// <summary>
		/// The caller owns this stream and it is not closed here. With no file name to report,
		/// errors are labelled "Embedded Resource".
		/// </summary>
		public override void ReadFile(Stream file, TmDataComponent data, bool headerAttributesOptional,
			Func<string, DataNameRedirectionContext, string> nameRedirectionMap)
		{
			try
			{
				Deserialize(file, data, headerAttributesOptional, nameRedirectionMap);
			}
			catch (DataComponentSerializationException dcse)
			{
				dcse.Location = "Embedded Resource";
				throw;
			}
			catch (Exception exc)
			{
				throw new DataComponentSerializationException(exc) { Location = "Embedded Resource" };
			}
		}

		public override void WriteFile(string filename, TmDataComponent data)
		{
			Stream file = null;
			try
			{
				CreateDirectory(filename);

				// OpenOrCreate doesn't truncate an existing file, which is why the finally block
				// trims the length to the written position.
				file = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Write);
				Serialize(file, data);
			}
			finally
			{
				// Exceptions aren't caught or wrapped here. The finally block still runs, so a
				// failed Serialize leaves the file cut at the last byte written and closed.
				if (file != null)
				{
					// Shrink size of file, in case it was used before but is now smaller.
					file.SetLength(file.Position);
					file.Close();
				}
			}
		}

		/// <summary>
		/// Reads only the header: the type attribute, the custom attributes (always required here)
		/// and a filtered part of FixedData. Rows are never read. Instead of throwing, it traces
		/// the error at Info3 and returns false, so a caller scanning many files can skip
		/// unreadable ones. typeAqn stays empty when the type attribute is missing.
		/// </summary>
		protected bool InternalReadHeader(object requestor, Stream file, TmDataComponent data, bool fullHeader, out string typeAqn)
		{
			typeAqn = string.Empty;

			Stream tempStream = null;
			try
			{
				tempStream = file;

				// WhitespaceHandling.None keeps the writer's indentation from appearing as nodes.
				// A null XmlResolver keeps external DTDs and entities from being fetched.
				XmlTextReader xreader = new XmlTextReader(tempStream) { WhitespaceHandling = WhitespaceHandling.None, XmlResolver = null };
				xreader.MoveToContent();

				// Type must be the first attribute of the header.
				if (!xreader.MoveToAttribute(s_typeAttrName))
					throw new DataComponentSerializationException(xreader.LineNumber, xreader.LinePosition, string.Format(Resources.DataComponentFailedToFindXmlAttribute, s_typeAttrName));
				else
					typeAqn = xreader.Value;

				// Passing false makes the derived reader require its custom attributes, unlike
				// Deserialize, where the caller decides.
				ReadCustomAttributes(xreader, data, false);

				xreader.MoveToElement();
				xreader.ReadStartElement(GetRootName());

				// The filter is passed to ReadElement, which skips any FixedData child whose name
				// isn't in the array. fullHeader chooses the longer standard list over the shorter
				// header list.
				if (fullHeader)
					ReadFixedData(xreader, data, GetStandardPropertyNames(), null);
				else
					ReadFixedData(xreader, data, GetHeaderPropertyNames(), null);
			}
			catch (Exception exc)
			{
				Trace.WriteLineIf(TmTraceSwitch.DataSwitch.TraceInfo3, new TmTraceEntry(requestor, TmTraceSwitch.DataSwitch, TmTraceLevel.Info3, exc, "  Error reading header - file skipped."));
				return false;
			}
			finally
			{
				if ((tempStream != null) && (file == null))
					tempStream.Close();
			}

			return true;
		}

		// ===================================================================
		// Implementation
		// ===================================================================

		private void Serialize(Stream stream, TmDataComponent data)
		{
			// Uses indented output with two spaces per level. The reader sets whitespace handling
			// to None, so the indentation doesn't affect loading.
			XmlTextWriter xwriter = new XmlTextWriter(stream, System.Text.Encoding.UTF8);
			xwriter.Formatting = Formatting.Indented;
			xwriter.Indentation = 2;

			xwriter.WriteStartElement(GetRootName());

			// Only the assembly-binding format writes the type attribute and the derived
			// attributes. A 2.0 file has no type attribute, so InternalReadHeader always rejects
			// it, and Deserialize accepts it only when headerAttributesOptional is set. Any other
			// Version writes no header attributes at all.
			if (this.Version == TmDataComponentSerializerVersion.VersionAssemblyBinding)
			{
				xwriter.WriteAttributeString(s_typeAttrName, GetPartialAqn(data.StructureTypename));
				WriteCustomAttributes(xwriter, data);
			}
			else if (this.Version == TmDataComponentSerializerVersion.Version_2_0)
			{
				xwriter.WriteAttributeString("version", "2.0");
			}

			// FixedData must come before Table, because Deserialize reads them in that order and
			// has no way to find them otherwise.
			WriteFixedData(xwriter, data);
			WriteRows(xwriter, data);

			xwriter.WriteEndElement();
			xwriter.Flush();
		}


		/// <summary>
		/// Deserializes the entire file into the specified data object.
		/// </summary>
		private void Deserialize(Stream stream, TmDataComponent data, bool headerAttributesOptional,
			Func<string, DataNameRedirectionContext, string> nameRedirectionMap)
		{
			// Reader settings match InternalReadHeader. With whitespace dropped, the NodeType
			// loops further down land directly on element and end-element nodes.
			XmlTextReader xreader = new XmlTextReader(stream) { WhitespaceHandling = WhitespaceHandling.None, XmlResolver = null };
			try
			{
				// MoveToContent skips the XML declaration and stops on the root element, where the
				// header attributes are.
				xreader.MoveToContent();
			}
			catch (XmlException xe)
			{
				throw new DataComponentSerializationException(xe.LineNumber, xe.LinePosition,
					string.Format(Resources.DataComponentGeneralXmlError), xe);
			}
			catch (Exception exc)
			{
				throw new DataComponentSerializationException(xreader.LineNumber, xreader.LinePosition,
					string.Format(Resources.DataComponentGeneralXmlError), exc);
			}

			// Type must be first attribute, but allow it to be missing in earlier data file formats.
			if (xreader.MoveToAttribute(s_typeAttrName))
			{
				string typeName = xreader.Value;
			}
			else if (!headerAttributesOptional)
				throw new DataComponentSerializationException(xreader.LineNumber, xreader.LinePosition, string.Format(Resources.DataComponentFailedToFindXmlAttribute, s_typeAttrName));

			// Errors after the header are wrapped with the reader's current line and position.
			// Serialization errors already carry their own position, so they pass through
			// unchanged.
			try
			{
				ReadCustomAttributes(xreader, data, headerAttributesOptional);

				xreader.MoveToElement();
				xreader.ReadStartElement(GetRootName());

				// A null filter means every FixedData child is read and must match a property,
				// unless the redirection map drops it.
				ReadFixedData(xreader, data, null, nameRedirectionMap);
				ReadRows(xreader, data, nameRedirectionMap);

				xreader.ReadEndElement();
			}
			catch (DataComponentSerializationException)
			{
				throw;
			}
			catch (XmlException xe)
			{
				throw new DataComponentSerializationException(xe.LineNumber, xe.LinePosition,
					string.Format(Resources.DataComponentGeneralXmlError), xe);
			}
			catch (Exception exc)
			{
				throw new DataComponentSerializationException(xreader.LineNumber, xreader.LinePosition,
					string.Format(Resources.DataComponentGeneralXmlError), exc);
			}
		}

		/// <summary>
		/// Looks up the nested class named TmDataComponent.NestedRowClassName on the concrete
		/// component type. Returns null if there is none.
		/// </summary>
		private Type GetRowType(TmDataComponent data)
		{
			return data.GetType().GetNestedType(TmDataComponent.NestedRowClassName);
		}

		private void WriteFixedData(XmlTextWriter xwriter, TmDataComponent data)
		{
			xwriter.WriteStartElement(s_fixedName);
			// Assembly-binding files write every standard property generically. 2.0 calibration
			// files write a fixed list in a fixed order. In any other case, such as 2.0 with
			// non-calibration data, no standard properties are written, only the fixed values.
			if (this.Version == TmDataComponentSerializerVersion.VersionAssemblyBinding)
				WriteProperties(xwriter, data, data.GetStandardProperties());
			else if (Version == TmDataComponentSerializerVersion.Version_2_0
				&& (data is CalibrationData))
			{
				//Need to separate these out from subject of calibration in the right order
				CalibrationData cal = (CalibrationData)data;
				// Splits SubjectOfCalibration on commas. "Maker,Model X,123" gives three parts,
				// written as Manufacturer, Model and Serial. Any other count, for example four
				// parts when a name contains a comma, writes the value whole as
				// SubjectOfCalibration.
				string[] mani = cal.SubjectOfCalibration.Split(new char[] { ',' });
				if (mani.Length == 3)
				{
					ManufacturerInformation info = new ManufacturerInformation(mani[0], mani[1], mani[2]);
					WriteElement(xwriter, info, "Manufacturer");
					WriteElement(xwriter, info, "Model");
					WriteElement(xwriter, info, "Serial");
				}
				else
					WriteElement(xwriter, data, "SubjectOfCalibration");

				WriteElement(xwriter, data, "TimeStamp");
				WriteElement(xwriter, data, "Expiration");

				// Written as three flat elements with no LineFrequency. ReadFixedData's processor
				// collects them back into one EnvironmentalConditions.
				WriteElement(xwriter, cal.EnvironmentalConditions, "Temperature");
				WriteElement(xwriter, cal.EnvironmentalConditions, "RelativeHumidity");
				WriteElement(xwriter, cal.EnvironmentalConditions, "AtmosphericPressure");

				//Write the rest
				WriteElement(xwriter, data, "Agency");
				WriteElement(xwriter, data, "Label");
				WriteElement(xwriter, data, "ProcedureName");
				WriteElement(xwriter, data, "ProcedureReference");
				WriteElement(xwriter, data, "TraceabilityStatus");
				WriteElement(xwriter, data, "Description");
				WriteElement(xwriter, data, "Version");
			}
			// The component's fixed values are always written after the standard properties, in
			// the same FixedData element.
			WriteProperties(xwriter, data, data.FixedValues.GetProperties());
			xwriter.WriteEndElement();
		}

		/// <summary>
		/// Read-only properties are skipped. A getter that throws counts as null, which
		/// WriteElement then coerces, writes empty or drops. Any write failure is rethrown with the
		/// property's name, type and component type.
		/// </summary>
		private void WriteProperties(XmlTextWriter xwriter, object obj, PropertyDescriptorCollection pdCollection)
		{
			object propertyValue;
			foreach (PropertyDescriptor property in pdCollection)
			{
				if (!property.IsReadOnly)
				{
					try
					{
						propertyValue = null;
						try
						{
							propertyValue = property.GetValue(obj);
						}
						catch
						{
						}

						WriteElement(xwriter, property, propertyValue);
					}
					catch (Exception exc)
					{
						throw new DataComponentSerializationException(
							string.Format(Resources.DataComponentCouldNotWriteProperty,
							property.Name, property.PropertyType, property.ComponentType), exc);
					}
				}
			}
		}

		/// <summary>
		/// DrivingData is written from AllRows instead of the component's own enumeration. index
		/// counts rows already written and is reported as the exception's line with position -1, so
		/// a failure on the third row reports 2.
		/// </summary>
		private void WriteRows(XmlTextWriter xwriter, TmDataComponent data)
		{
			xwriter.WriteStartElement(s_tableName);

			PropertyDescriptorCollection properties = data.Columns.GetProperties();

			int index = 0;
			IEnumerable source = data;
			if (data is DrivingData)
				source = data.AllRows;

			foreach (TmDataComponent.Row row in source)
			{
				try
				{
					xwriter.WriteStartElement(s_rowName);
					WriteProperties(xwriter, row, properties);
					xwriter.WriteEndElement();

					index++;
				}
				catch (Exception exc)
				{
					throw new DataComponentSerializationException(index, -1,
						string.Format(Resources.DataComponentErrorWritingTable, data.GetType().FullName), exc);
				}
			}

			xwriter.WriteEndElement();
		}

		/// <summary>
		/// Returns null when the getter throws, the same rule WriteProperties uses.
		/// </summary>
		private object GetPropertyValue(object data, PropertyDescriptor pd)
		{
			object value = null;
			try
			{
				value = pd.GetValue(data);
			}
			catch
			{
			}

			return value;
		}

		/// <summary>
		/// Looks up the named property on the object's type descriptor. The 2.0 calibration layout
		/// uses this to write its explicit list of fields.
		/// </summary>
		private void WriteElement(XmlTextWriter xwriter, object data, string propertyName)
		{
			PropertyDescriptor property = TypeDescriptor.GetProperties(data)[propertyName];
			WriteElement(xwriter, property, GetPropertyValue(data, property));
		}

		/// <summary>
		/// Checks run in a fixed order: skip Site, coerce null, write null or NaN as an empty
		/// element, then a converter string, a nested EnvironmentalConditions element, or SOAP
		/// text. A non-null value that fits none of these is not written at all and can't come back
		/// on reload.
		/// </summary>
		private void WriteElement(XmlTextWriter xwriter, PropertyDescriptor property, object value)
		{
			// Always skip the Site property, since it makes the document unneccessarily large.
			if (property.Name == "Site")
				return;
				
			// Convert null to default value if user wants it.
			if ((value == null) && (this.EmptyFieldHandling == EmptyFieldHandling.Coerce))
				value = GetDefaultValue(property);

			TypeConverter converter = TmTypeDescriptor.GetConverter(property);
				
			// Can't serialize null without converters (a row still lists the column, as the reader needs every one).
			if (value == null)
			{
				// Only row columns get an empty element. Fixed-data nulls are omitted, because
				// ReadRows checks that every column is present in each row.
				if (typeof(TmDataComponent.Row).IsAssignableFrom(property.ComponentType))
					xwriter.WriteElementString(property.Name, string.Empty);
				return;
			}
			// Can't serialize environmental conditions that are NaN
			if (value is EnvironmentalCondition && (EnvironmentalCondition)value == EnvironmentalCondition.NaN)
			{
				// An empty element is the NaN marker, and both ReadFixedData and ReadKnownTypes
				// turn it back into EnvironmentalCondition.NaN.
				xwriter.WriteElementString(property.Name, string.Empty);
				return;
			}

			// Serialize String equivalent (if available).
			if (converter != null && converter.CanConvertTo(typeof(string)) && converter.CanConvertFrom(typeof(string)))
			{
				// The converter must work in both directions, because ReadStringElement needs
				// ConvertFrom to read the value back. Invariant culture keeps numbers readable
				// across locales.
				xwriter.WriteElementString(property.Name, converter.ConvertToInvariantString(value)); // Serialize string value.
				return;
			}

			// Serialize known value types that don't have converters for smaller XML size.
			if (value.GetType().Equals(typeof(EnvironmentalConditions)))
			{
				// Matches the exact type only, so a derived type falls through to the SOAP branch.
				WriteKnownTypes(xwriter, property.Name, value);
				return;
			}

			// SOAP-serialize any serializable type.
			if (value.GetType().IsSerializable)
			{
				SoapFormatter formatter = new SoapFormatter();
				MemoryStream stream = new MemoryStream();
				formatter.Serialize(stream, value);
				stream.Position = 0;

				xwriter.WriteStartElement(property.Name);
				// The soapStream attribute is the element's first attribute, which is what
				// ReadElement checks to send the element to ReadSoapElement.
				xwriter.WriteAttributeString(s_soapName, XmlConvert.ToString(true));
				xwriter.WriteString(new StreamReader(stream).ReadToEnd());
				xwriter.WriteEndElement();

				return;
			}

			// Or don't serialize it at all.
			return;
		}

		private void ReadFixedData(XmlTextReader xreader, object data, string[] fieldFilter,
			Func<string, DataNameRedirectionContext, string> nameRedirectionMap)
		{
			// An empty FixedData element is consumed whole by ReadStartElement, so there is no end
			// element to read. That is why it returns before the final ReadEndElement.
			if (xreader.IsEmptyElement)
			{
				xreader.ReadStartElement(s_fixedName);
				return;
			}
			else
			{
				xreader.ReadStartElement(s_fixedName);

				PropertyDescriptorCollection standardProps =
					((TmDataComponent)data).GetStandardProperties();
				PropertyDescriptorCollection fixedProps =
					((TmDataComponent)data).FixedValues.GetProperties();
				// Standard and fixed-value properties are merged so that a single Find call
				// resolves any FixedData child.
				PropertyDescriptorCollection allProps = MergeProperties(standardProps, fixedProps);

				ManufacturerInformation mfrInfo = null;
				EnvironmentalConditions envConditions = new EnvironmentalConditions();
				Func<string, string, bool> processor = null;
				// The processor handles only 2.0 calibration files. Returning true tells
				// ReadStringElement that the element was used and must not be looked up as a
				// property.
				if (this.Version == TmDataComponentSerializerVersion.Version_2_0
					&& (data is CalibrationData))
				{
					processor = delegate(string name, string value)
					{
						if (name == "Manufacturer")
						{
							// The manufacturer information is created on first use and replaced by
							// each setter's result, so Manufacturer, Model and Serial may appear
							// in any order or be partly missing.
							mfrInfo = (mfrInfo ?? new ManufacturerInformation()).SetManufacturer(value);
							return true;
						}
						else if (name == "Model")
						{
							mfrInfo = (mfrInfo ?? new ManufacturerInformation()).SetModel(value);
							return true;
						}
						else if (name == "Serial")
						{
							mfrInfo = (mfrInfo ?? new ManufacturerInformation()).SetSerial(value);
							return true;
						}
						else if (new List<string>() { "Temperature", "RelativeHumidity", "AtmosphericPressure" }.Contains(name))
						{
							// Empty text becomes NaN, matching the empty element WriteElement
							// writes for NaN.
							EnvironmentalCondition envVal = (string.IsNullOrEmpty(value) ? EnvironmentalCondition.NaN
								: (EnvironmentalCondition)new EnvironmentalConditionConverter().ConvertFromInvariantString(value));
							// The conditions are rebuilt with only the named field replaced, so
							// the three elements can arrive in any order.
							if (name == "Temperature")
								envConditions = new EnvironmentalConditions(
									envVal,
									envConditions.RelativeHumidity,
									envConditions.AtmosphericPressure,
									envConditions.LineFrequency);
							if (name == "RelativeHumidity")
								envConditions = new EnvironmentalConditions(
									envConditions.Temperature,
									envVal,
									envConditions.AtmosphericPressure,
									envConditions.LineFrequency);
							if (name == "AtmosphericPressure")
								envConditions = new EnvironmentalConditions(
									envConditions.Temperature,
									envConditions.RelativeHumidity,
									envVal,
									envConditions.LineFrequency);
							if (name == "LineFrequency")
								envConditions = new EnvironmentalConditions(
									envConditions.Temperature,
									envConditions.RelativeHumidity,
									envConditions.AtmosphericPressure,
									envVal);
							return true;
						}
						else
							return false;
					};
				}

				// Each ReadElement call consumes exactly one child element, including its end, so
				// the loop stops on </FixedData>.
				while (xreader.NodeType != XmlNodeType.EndElement)
				{
					ReadElement(xreader, allProps, data, fieldFilter,
						DataNameRedirectionContext.FixedValue, nameRedirectionMap, processor);
				}

				// For 2.0 calibration data, EnvironmentalConditions is always overwritten, with
				// default fields if the file had none. SubjectOfCalibration is replaced only if at
				// least one of Manufacturer, Model or Serial was read.
				if (this.Version == TmDataComponentSerializerVersion.Version_2_0
					&& data is CalibrationData)
				{
					((CalibrationData)data).EnvironmentalConditions = envConditions;
					if (mfrInfo != null)
						((CalibrationData)data).SubjectOfCalibration = mfrInfo.ToString();
				}
			}

			xreader.ReadEndElement();
		}

		private void ReadRows(XmlTextReader xreader, object data,
			Func<string, DataNameRedirectionContext, string> nameRedirectionMap)
		{
			// An empty Table element yields a component with no rows added.
			if (xreader.IsEmptyElement)
			{
				xreader.ReadStartElement(s_tableName);
				return;
			}
			else
			{
				xreader.ReadStartElement(s_tableName);

				TmDataComponent typedData = data as TmDataComponent;
				if (typedData == null)
					return;

				PropertyDescriptorCollection columnCollection = typedData.Columns.GetProperties();
				Type rowType = GetRowType(typedData);

				// Read all rows.
				while (xreader.NodeType != XmlNodeType.EndElement)
				{
					ArrayList propNameArray = new ArrayList();
					xreader.ReadStartElement(s_rowName);

					// AddRow runs before the columns are read, so every column value is set on the
					// new row, and a row is added even if its elements then fail.
					TmDataComponent.Row row = typedData.AddRow();

					// Read all columns in each row.
					while (xreader.NodeType != XmlNodeType.EndElement)
					{
						string name = ReadElement(xreader, columnCollection, row, null,
							DataNameRedirectionContext.Column, nameRedirectionMap, null);
						propNameArray.Add(name);
					}

					if (xreader.IsEmptyElement)
						xreader.Skip();		// For IDE 2.0 -- ReadEndElement insists on consuming a element end that doesn't exist.
					else
						xreader.ReadEndElement();

					// The raw element names are passed together with the redirection map, so
					// columns renamed through the map still count as present.
					ValidateAllColumnsPresent((string[])propNameArray.ToArray(typeof(string)),
						columnCollection, nameRedirectionMap);
				}
			}

			xreader.ReadEndElement();
		}

		/// <summary>
		/// Returns the String version of the element name, and referees to read functions appropriate for the type.
		/// </summary>
		private string ReadElement(XmlTextReader xreader, PropertyDescriptorCollection props, object data, string[] fieldFilter,
			DataNameRedirectionContext context, Func<string, DataNameRedirectionContext, string> nameRedirectionMap,
			Func<string, string, bool> elementProcessor)
		{
			// Captured before any attribute move, because xreader.Name changes once the reader
			// sits on an attribute.
			string propertyName = xreader.Name;

			// A name missing from the filter skips the whole element, and the empty return value
			// marks that nothing was read.
			if ((fieldFilter != null) && (Array.IndexOf<string>(fieldFilter, propertyName) == -1))
			{
				xreader.Skip();
				return string.Empty;
			}

			bool special = xreader.MoveToFirstAttribute();

			// Only the first attribute is checked. The writer always puts soapStream or customType
			// first, and the reader has to be moved back to the element before reading its
			// content.
			if (special && (xreader.Name == s_soapName)
				&& XmlConvert.ToBoolean(xreader.Value))
			{
				xreader.MoveToElement();
				ReadSoapElement(xreader, props, data);
				return propertyName;
			}

			special = xreader.MoveToFirstAttribute();
			if (special && (xreader.Name == s_customTypeName)
				&& XmlConvert.ToBoolean(xreader.Value))
			{
				xreader.MoveToElement();
				ReadKnownTypes(xreader, props, data);
			}
			else
			{
				// Name redirection and the element processor are applied only on this path. SOAP
				// and known-type elements are matched by their literal names.
				ReadStringElement(xreader, props, data, context, nameRedirectionMap, elementProcessor);
			}

			return propertyName;
		}

		private void ReadStringElement(XmlTextReader xreader, PropertyDescriptorCollection props, object data,
			DataNameRedirectionContext context, Func<string, DataNameRedirectionContext, string> nameRedirectionMap,
			Func<string, string, bool> elementProcessor)
		{
			// The map gets the element name and whether it is a fixed value or a column. Returning
			// null drops the element, which is still consumed.
			string propertyName = nameRedirectionMap == null ? xreader.Name :
				nameRedirectionMap(xreader.Name, context);
			string stringValue = string.Empty;
			if (!xreader.IsEmptyElement)
				stringValue = xreader.ReadString().Trim();

			// A dropped element, or one the processor handled, is consumed here without any
			// property lookup.
			if ((propertyName == null) ||
				((elementProcessor != null) && elementProcessor(propertyName, stringValue)))
			{
				if (xreader.IsEmptyElement)
					xreader.Skip();
				else
					xreader.ReadEndElement();
				return;
			}

			// The lookup ignores case. Any name left unresolved is an error that reports the file
			// position.
			PropertyDescriptor property = props.Find(propertyName, true);
			if (property == null)
				throw new DataComponentSerializationException(xreader.LineNumber, xreader.LinePosition,
					string.Format(Resources.DataComponentPropertyNotFound, xreader.Name, data.GetType()));
			
			// Assign default value for empty strings... otherwise, convert (empty strings are always invalid for other types).
			if ((stringValue != string.Empty) || (property.PropertyType == typeof(string)))
			{
				TypeConverter converter = TmTypeDescriptor.GetConverter(property);

				object value = null;
				// Without a converter that reads strings, value stays null and the property is set
				// to null.
				if ((converter != null) && converter.CanConvertFrom(typeof(string)))
					try
					{
						value = converter.ConvertFromInvariantString(stringValue);
					}
					catch (Exception exc)
					{
						throw new DataComponentSerializationException(xreader.LineNumber, xreader.LinePosition,
							string.Format(Resources.DataComponentPropertyConversionError,
							stringValue, property.PropertyType, property.Name, property.ComponentType), exc);
					}

				try
				{
					property.SetValue(data, value);
				}
				catch (Exception exc)
				{
					throw new DataComponentSerializationException(xreader.LineNumber, xreader.LinePosition,
						string.Format(Resources.DataComponentPropertySetError, property.Name, stringValue, property.PropertyType), exc);
				}
			}

			if (xreader.IsEmptyElement)
				xreader.Skip();		// For IDE 2.0 -- ReadEndElement insists on consuming a element end that doesn't exist.
			else
				xreader.ReadEndElement();
		}

		/// <summary>
		/// Unlike string elements, the SOAP text is not trimmed, because it is handed to the
		/// formatter as is. The binder limits which types the formatter may create to those
		/// reachable from the property type.
		/// </summary>
		private void ReadSoapElement(XmlTextReader xreader, PropertyDescriptorCollection props, object data)
		{
			PropertyDescriptor property = props.Find(xreader.Name, true);
			if (property == null)
				throw new DataComponentSerializationException(xreader.LineNumber, xreader.LinePosition,
					string.Format(Resources.DataComponentPropertyNotFound, xreader.Name, data.GetType()));

			string stringValue = string.Empty;
			if (!xreader.IsEmptyElement)
				stringValue = xreader.ReadString();

			if (property != null)
			{
				SoapFormatter formatter = new SoapFormatter();
				formatter.Binder = new PropertyTypeBinder(property.PropertyType);
				MemoryStream stream = new MemoryStream();
				StreamWriter writer = new StreamWriter(stream);
				writer.Write(stringValue);
				writer.Flush();
				stream.Position = 0;
				object value = formatter.Deserialize(stream);
				property.SetValue(data, value);
			}

			if (xreader.IsEmptyElement)
				xreader.Skip();		// For IDE 2.0 -- ReadEndElement insists on consuming a element end that doesn't exist.
			else
				xreader.ReadEndElement();
		}

		/// <summary>
		/// Writes the customType attribute first so that ReadElement sends this element to
		/// ReadKnownTypes. Its children must stay in this order because the reader expects them in
		/// sequence. Each child goes through WriteElement, so NaN is written empty and a null
		/// LineFrequency is omitted.
		/// </summary>
		private void WriteKnownTypes(XmlTextWriter xwriter, string elementName, object value)
		{
			if (value.GetType() == typeof(EnvironmentalConditions))
			{
				PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(value);
				EnvironmentalConditions environmentalConditions = (EnvironmentalConditions)value;

				xwriter.WriteStartElement(elementName);
				xwriter.WriteAttributeString(s_customTypeName, XmlConvert.ToString(true));

				WriteElement(xwriter, properties["Temperature"], environmentalConditions.Temperature);
				WriteElement(xwriter, properties["AtmosphericPressure"], environmentalConditions.AtmosphericPressure);
				WriteElement(xwriter, properties["RelativeHumidity"], environmentalConditions.RelativeHumidity);
				WriteElement(xwriter, properties["LineFrequency"], environmentalConditions.LineFrequency);

				xwriter.WriteEndElement();
			}
		}

		/// <summary>
		/// Accepts both element spellings. Children are read strictly as Temperature,
		/// AtmosphericPressure, RelativeHumidity and an optional LineFrequency, which is a
		/// different order from the 2.0 flat layout.
		/// </summary>
		private void ReadKnownTypes(XmlTextReader xreader, PropertyDescriptorCollection props, object data)
		{
			if ((xreader.Name == "EnvironmentConditions")
				|| (xreader.Name == "EnvironmentalConditions"))
			{
				PropertyDescriptor property = props.Find(xreader.Name, true);
				if (property == null)
					throw new DataComponentSerializationException(xreader.LineNumber, xreader.LinePosition,
						string.Format(Resources.DataComponentPropertyNotFound, xreader.Name, data.GetType()));

				EnvironmentalConditionConverter converter = new EnvironmentalConditionConverter();

				// Read conditions
				xreader.ReadStartElement(xreader.Name);

				// Temperature
				bool empty = xreader.IsEmptyElement;
				// The empty flag is taken first, because ReadStartElement consumes an empty
				// element whole and leaves nothing to end.
				xreader.ReadStartElement("Temperature");
				EnvironmentalCondition temperature = (empty ? EnvironmentalCondition.NaN :
					(EnvironmentalCondition)converter.ConvertFromInvariantString(xreader.ReadString().Trim()));
				if (empty == false)
					xreader.ReadEndElement();

				// AtmosphericPressure
				bool atmosphericPressureEmpty = xreader.IsEmptyElement;
				xreader.ReadStartElement("AtmosphericPressure");
				EnvironmentalCondition atmosphericPressure = (atmosphericPressureEmpty ? EnvironmentalCondition.NaN :
					(EnvironmentalCondition)converter.ConvertFromInvariantString(xreader.ReadString().Trim()));
				if (atmosphericPressureEmpty == false)
					xreader.ReadEndElement();

				// Humidity
				bool humidityPercentEmpty = xreader.IsEmptyElement;
				xreader.ReadStartElement("RelativeHumidity");
				EnvironmentalCondition humidityPercent = (humidityPercentEmpty ? EnvironmentalCondition.NaN :
					(EnvironmentalCondition)converter.ConvertFromInvariantString(xreader.ReadString().Trim()));
				if (humidityPercentEmpty == false)
					xreader.ReadEndElement();

				// LineFrequency (optional)
				bool lineFrequencyIsPresent = false;
				EnvironmentalCondition lineFrequency = null;
				if (xreader.IsStartElement("LineFrequency"))
				{
					lineFrequencyIsPresent = true;
					bool lineFrequencyEmpty = xreader.IsEmptyElement;
					xreader.ReadStartElement("LineFrequency");
					lineFrequency = lineFrequencyEmpty ? EnvironmentalCondition.NaN
						: (EnvironmentalCondition)converter.ConvertFromInvariantString(xreader.ReadString().Trim());
					if (lineFrequencyEmpty == false)
						xreader.ReadEndElement();
				}

				// Set value
				xreader.ReadEndElement();
				// When LineFrequency is absent, the three-argument constructor is used instead of
				// passing null.
				if (lineFrequencyIsPresent)
				{
					property.SetValue(data, new EnvironmentalConditions
						(temperature, humidityPercent, atmosphericPressure, lineFrequency));
				}
				else
				{
					property.SetValue(data, new EnvironmentalConditions
						(temperature, humidityPercent, atmosphericPressure));
				}
			}
			else
				throw new DataComponentSerializationException("Unknown custom type property");
		}

		/// <summary>
		/// Binds only the types that a property's soap stream can hold: the property type and the types
		/// of its serializable fields, so that a data file can't create objects of any other type.
		/// </summary>
		private class PropertyTypeBinder : SerializationBinder
		{
			/// <summary>
			/// Holds every type the formatter may bind for this property. The list is filled once
			/// by the constructor.
			/// </summary>
			private readonly List<Type> m_types = new List<Type>();

			public PropertyTypeBinder(Type propertyType)
			{
				Add(propertyType);
			}

			private void Add(Type type)
			{
				// The Contains check ends the recursion, for example on a type that has a field of
				// its own type.
				if ((type == null) || m_types.Contains(type))
					return;

				m_types.Add(type);
				Add(type.GetElementType());
				// Walks the type and every base class, because DeclaredOnly returns only each
				// level's own fields. Fields marked NonSerialized are left out, since the
				// formatter never writes them.
				for (Type t = type; t != null; t = t.BaseType)
					foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
						if (!field.IsNotSerialized)
							Add(field.FieldType);
			}

			public override Type BindToType(string assemblyName, string typeName)
			{
				string assembly = new AssemblyName(assemblyName).Name;
				Type type = m_types.Find(delegate(Type t) { return (t.FullName == typeName) && (t.Assembly.GetName().Name == assembly); });
				// The exception aborts the read, and Deserialize wraps it as a
				// DataComponentSerializationException with the reader's position.
				if (type == null)
					throw new SerializationException(string.Format("The type '{0}, {1}' can't be read from a soap stream of this property.", typeName, assemblyName));

				return type;
			}
		}
	}
}
