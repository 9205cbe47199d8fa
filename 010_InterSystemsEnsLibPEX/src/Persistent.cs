/*
 * Marks a public field that BusinessProcess saves and restores around every dispatched call.
 */
namespace InterSystems.EnsLib.PEX {
  using System;
  using InterSystems.Data.IRISClient.ADO;

  [AttributeUsage (AttributeTargets.Field)]
  public class Persistent : Attribute
  {
	  public Persistent() {
	    }
    }
}
