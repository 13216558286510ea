// Stand-in for the document-management server's configuration SDK: editor attributes,
// validation findings, licence content and dashboards. Attributes carry their properties only;
// the dashboard renders plain HTML. The real server is not rebuilt.
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using MFiles.VAF.Configuration.AdminConfigurations;

namespace MFiles.VAF.Configuration
{
    [AttributeUsage(AttributeTargets.All)]
    public class JsonConfEditorAttribute : Attribute
    {
        public string Label { get; set; }
        public string HelpText { get; set; }
        public object DefaultValue { get; set; }
        public bool IsRequired { get; set; }
        public bool Hidden { get; set; }
        public string ShowWhen { get; set; }
        public string HideWhen { get; set; }
        public string ChildName { get; set; }
        public string TypeEditor { get; set; }
        public string Options { get; set; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class SecurityAttribute : Attribute
    {
        public enum UserLevel { VaultUser, VaultAdmin, SystemAdmin }

        public UserLevel ChangeBy { get; set; }
        public bool IsPassword { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PreviewableTextEditorAttribute : Attribute
    {
        public string NameMember { get; set; }
        public string PreviewTemplate { get; set; }
        public string[] PreviewSources { get; set; }
        public string[] PreviewUnsetTexts { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class MFPropertyDefAttribute : Attribute
    {
        public bool AllowEmpty { get; set; }
        public bool Required { get; set; }
    }

    /// <summary>Names a vault element by alias or ID.</summary>
    [DataContract]
    public class MFIdentifier
    {
        /// <summary>
        /// This stub keeps only the raw text and never resolves it against the vault, whereas the
        /// real identifier can be resolved from an alias or an ID to the numeric ID of the vault
        /// element.
        /// </summary>
        [DataMember(Name = "value")]
        public string Value { get; set; }
    }

    /// <summary>The content of a licence; the stand-in has none.</summary>
    public class LicenseContentBase
    {
    }

    public enum ValidationFindingType { Warning, Error }

    /// <summary>One finding of a configuration validation.</summary>
    public class ValidationFinding
    {
        public ValidationFinding(ValidationFindingType type, string category, string name, string section, string message)
        {
            Type = type;
            Category = category;
            Name = name;
            Section = section;
            Message = message;
        }

        public ValidationFindingType Type { get; }
        public string Category { get; }
        public string Name { get; }
        public string Section { get; }
        public string Message { get; }
    }
}

namespace MFiles.VAF.Configuration.AdminConfigurations
{
    /// <summary>The request for which the editor asks its options.</summary>
    public interface IConfigurationRequestContext
    {
    }
}

namespace MFiles.VAF.Configuration.JsonEditor
{
    [AttributeUsage(AttributeTargets.Property)]
    public class JsonConfIntegerEditorAttribute : Attribute
    {
        public string Label { get; set; }
        public string HelpText { get; set; }
        public int DefaultValue { get; set; }
    }

    public class ValueOption
    {
        public object Value { get; set; }
        public string Label { get; set; }
    }

    /// <summary>Supplies the options of an editor field.</summary>
    public interface IStableValueOptionsProvider
    {
        IEnumerable<ValueOption> GetOptions(IConfigurationRequestContext context);
    }
}

namespace MFiles.VAF.Configuration.Domain
{
    public class ConfigurationDomain
    {
        [Flags]
        public enum Capabilities { None = 0, Configuration = 1, Dashboard = 2, Validation = 4 }
    }

    public enum DomainStatus { Enabled, Disabled, Warning, Error }

    public class DomainStatusSummary
    {
        public DomainStatus Status { get; set; }
    }
}

namespace MFiles.VAF.Configuration.Domain.Dashboards
{
    public abstract class DashboardContentBase
    {
        public abstract string ToHtml();
    }

    public class DashboardCustomContent : DashboardContentBase
    {
        private readonly string html;

        public DashboardCustomContent(string html)
        {
            this.html = html;
        }

        public override string ToHtml() => html;
    }

    public class DashboardPanel : DashboardContentBase
    {
        public string Title { get; set; }
        public DashboardContentBase InnerContent { get; set; }

        public override string ToHtml() =>
            "<div class='panel'><h3>" + WebUtility.HtmlEncode(Title) + "</h3>" + InnerContent?.ToHtml() + "</div>";
    }

    /// <summary>A dashboard page; ToString renders it as HTML.</summary>
    public class StatusDashboard
    {
        public List<DashboardContentBase> Contents { get; } = new List<DashboardContentBase>();
        public int RefreshInterval { get; set; }

        public override string ToString()
        {
            var html = new StringBuilder("<div class='dashboard'");
            if (RefreshInterval > 0)
                html.Append(" data-refresh='" + RefreshInterval + "'");
            html.Append(">");
            foreach (var content in Contents)
                html.Append(content.ToHtml());
            return html.Append("</div>").ToString();
        }
    }
}
