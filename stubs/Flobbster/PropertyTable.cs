// Stand-in for the Flobbster.Windows.Forms property-bag library (PropertySpec/PropertyTable):
// a table of named, categorised rows that a PropertyGrid shows and edits through ICustomTypeDescriptor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace Flobbster.Windows.Forms
{
	/// <summary>
	/// The stub makes category and description attributes only and never uses EditorTypeName,
	/// whereas the Flobbster library turns it into an EditorAttribute, so a custom editor named in
	/// a PropertySpec does not open here.
	/// </summary>
	public class PropertySpec
	{
		public string Name, Category, Description, EditorTypeName;
		public Type Type, ConverterType;
		public object DefaultValue;

		public PropertySpec(string name, Type type, string category) : this(name, type, category, null, null, null, null) { }

		public PropertySpec(string name, Type type, string category, string description, object defaultValue, string editor, Type typeConverter)
		{
			Name = name; Type = type; Category = category; Description = description;
			DefaultValue = defaultValue; EditorTypeName = editor; ConverterType = typeConverter;
		}
	}

	public class PropertyTable : ICustomTypeDescriptor
	{
		public readonly List<PropertySpec> Properties = new List<PropertySpec>();
		readonly Hashtable values = new Hashtable();

		public object this[string name]
		{
			get { return values[name]; }
			set { values[name] = value; }
		}

		public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			var list = new List<PropertyDescriptor>();
			foreach (PropertySpec spec in Properties) list.Add(new SpecDescriptor(this, spec));
			return new PropertyDescriptorCollection(list.ToArray());
		}
		public PropertyDescriptorCollection GetProperties() { return GetProperties(null); }
		public AttributeCollection GetAttributes() { return TypeDescriptor.GetAttributes(this, true); }
		public string GetClassName() { return TypeDescriptor.GetClassName(this, true); }
		public string GetComponentName() { return TypeDescriptor.GetComponentName(this, true); }
		public TypeConverter GetConverter() { return TypeDescriptor.GetConverter(this, true); }
		public EventDescriptor GetDefaultEvent() { return TypeDescriptor.GetDefaultEvent(this, true); }
		public PropertyDescriptor GetDefaultProperty() { return null; }
		public object GetEditor(Type editorBaseType) { return TypeDescriptor.GetEditor(this, editorBaseType, true); }
		public EventDescriptorCollection GetEvents(Attribute[] attributes) { return TypeDescriptor.GetEvents(this, attributes, true); }
		public EventDescriptorCollection GetEvents() { return TypeDescriptor.GetEvents(this, true); }
		public object GetPropertyOwner(PropertyDescriptor pd) { return this; }

		class SpecDescriptor : PropertyDescriptor
		{
			readonly PropertyTable table;
			readonly PropertySpec spec;

			public SpecDescriptor(PropertyTable table, PropertySpec spec) : base(spec.Name, Attrs(spec))
			{
				this.table = table; this.spec = spec;
			}

			static Attribute[] Attrs(PropertySpec spec)
			{
				return new Attribute[] { new CategoryAttribute(spec.Category), new DescriptionAttribute(spec.Description ?? "") };
			}

			public override TypeConverter Converter
			{
				get { return spec.ConverterType != null ? (TypeConverter)Activator.CreateInstance(spec.ConverterType) : base.Converter; }
			}

			public override Type ComponentType { get { return typeof(PropertyTable); } }
			public override bool IsReadOnly { get { return false; } }
			public override Type PropertyType { get { return spec.Type; } }
			/// <summary>
			/// Reset is never offered and ShouldSerializeValue is always false here; the library
			/// compares the value with DefaultValue for both.
			/// </summary>
			public override bool CanResetValue(object component) { return false; }
			public override void ResetValue(object component) { }
			public override bool ShouldSerializeValue(object component) { return false; }
			public override object GetValue(object component) { return table.values.ContainsKey(spec.Name) ? table[spec.Name] : spec.DefaultValue; }
			public override void SetValue(object component, object value) { table[spec.Name] = value; OnValueChanged(table, EventArgs.Empty); }
		}
	}
}
