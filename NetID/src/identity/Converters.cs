using System.ComponentModel;

namespace NetID.identity
{
	/// <summary>
	/// Drop-down lists of the grid rows that hold an e-mail address, a phone or a mobile;
	/// each reads the shared list that GetRegisterData sets before the grid is shown.
	/// </summary>
	public class EmailsConverter : StringConverter
	{
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}
		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			return new StandardValuesCollection(emailsenum._emails);
		}
	}

	public class PhonesConverter : StringConverter
	{
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}
		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			return new StandardValuesCollection(phonesenum._phones);
		}
	}

	public class MobilesConverter : StringConverter
	{
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}
		public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			return new StandardValuesCollection(mobilesenum._mobiles);
		}
	}
}
