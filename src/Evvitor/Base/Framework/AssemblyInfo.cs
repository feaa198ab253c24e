using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;

[assembly: AssemblyTitleAttribute("Evvitor.Base.Framework")]
[assembly: AssemblyDescriptionAttribute("")]
[assembly: AssemblyConfigurationAttribute("")]
[assembly: AssemblyCompanyAttribute("VelreRel GmbH")]
[assembly: AssemblyProductAttribute("Evvitor.Base.Framework")]
[assembly: AssemblyCopyrightAttribute("Copyright © VelreRel GmbH 2025")]
[assembly: AssemblyTrademarkAttribute("")]
[assembly: AssemblyCultureAttribute("")]
[assembly: ComVisibleAttribute(false)]
[assembly: AssemblyVersionAttribute("1906.0.0.0")]
[assembly: AssemblyFileVersionAttribute("1906.0.0.0")]
[assembly: AssemblyInformationalVersionAttribute("0.0.0-6313")]
[assembly: CLSCompliantAttribute(true)]
[assembly: SecurityRulesAttribute(System.Security.SecurityRuleSet.Level1 ,
		SkipVerificationInFullTrust=true)]
