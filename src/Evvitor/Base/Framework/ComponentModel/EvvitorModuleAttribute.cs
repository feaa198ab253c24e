/*
 * Data-free marker attribute that can be applied only to assemblies.
 */
using System;

namespace Evvitor.Base.Framework.ComponentModel
{
 [AttributeUsage(AttributeTargets.Assembly)]
 public class EvvitorModuleAttribute : Attribute
 {
 }
}
