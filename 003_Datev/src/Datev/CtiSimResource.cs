using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace Datev
{
	// Hinweis: Diese Klasse wurde von der StronglyTypedResourceBuilder-Klasse automatisch
	// von ressourcenmanager über Tools wie ResGen oder Visual Studio automatisch generiert.
	// Um einen Namen hinzuzufügen oder zu entfernen, bearbeiten Sie die .ResX-Datei und führen dann ResGen
	// mit der /str-Option erneut aus, oder Sie erstellen Ihr VS-Projekt neu.
	/// <summary>
	///   Eine stark typisierte Ressourcenklasse zum Suchen von lokalisierten Zeichenfolgen usw.
	/// </summary>
	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0"), DebuggerNonUserCode]
	internal class CtiSimResource
	{
		private static ResourceManager resourceMan;

		private static CultureInfo resourceCulture;

		internal CtiSimResource()
		{
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager
		{
			get
			{
				if (object.ReferenceEquals(resourceMan, null))
				{
                    ResourceManager resourceManager = new ResourceManager("Datev.CtiSimResource", typeof(CtiSimResource).Assembly);
					resourceMan = resourceManager;
				}
				return resourceMan;
			}
		}

		/// <summary>
		///   Überschreibt die CurrentUICulture-Eigenschaft des aktuellen Threads für alle
		///   Ressourcenzuordnungen, die diese stark typisierte Ressourcenklasse verwenden.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			get
			{
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}

		/// <summary>
		///   Sucht eine lokalisierte Zeichenfolge, die Kein Telefondienst gefunden darstellt.
		/// </summary>
		internal static string ErrorTelefonieNotFound
		{
			get
			{
				return ResourceManager.GetString("ErrorTelefonieNotFound", resourceCulture);
			}
		}

		/// <summary>
		///   Sucht eine lokalisierte Zeichenfolge für den Hilfeinhalt.
		/// </summary>
		internal static string HelpContent
		{
			get
			{
				return ResourceManager.GetString("HelpContent", resourceCulture);
			}
		}
	}
}
