/*
 * Per-member attribute read by _getSettingInfo. Its defaults match what a member without the
 * attribute gets, and an empty DataType keeps the type mapped from the CLR type.
 */
namespace InterSystems.EnsLib.PEX {
  using System;
  using InterSystems.Data.IRISClient.ADO;

  [AttributeUsage (AttributeTargets.Property | AttributeTargets.Field)]
  public class FieldMetadataAttribute : Attribute
  {
	  public FieldMetadataAttribute() 
		  {
			  this.IsRequired=false;
			  this.DataType="";
			  this.Category="Additional";
			  this.Description="";
					this.ExcludeFromSettings = false;

		  }
	  public bool ExcludeFromSettings;
	  public bool IsRequired;
	  public string DataType;
	  public string Category;
	  public string Description;
    }
}
