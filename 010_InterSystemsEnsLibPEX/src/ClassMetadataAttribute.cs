/*
 * Class-level attribute whose three strings _getInfo copies into the host's info list. Each string
 * defaults to empty.
 */
namespace InterSystems.EnsLib.PEX {
  using System;
  using InterSystems.Data.IRISClient.ADO;

  [AttributeUsage (AttributeTargets.Class)]
  public class ClassMetadataAttribute : Attribute
  {
	  public ClassMetadataAttribute() 
		  {
			  Description="";
			  InfoURL="";
			  IconURL="";
		  }
	  public string Description;
	  public string InfoURL;
	  public string IconURL;
    }
}
