using System;
using System.Linq;
using System.Security;
using System.Xml.Linq;
using ValteMex.SEUM.Common.Actions;
using ValteMex.SEUM.Common.Models;

namespace ValteMex.SEUM.Common.XMLPersistence
{
    /// <summary>
    /// Converts a recording step with its actions to a &lt;step&gt; element and back.
    /// </summary>
    public class RecordingStep2XML
    {
        public const string StepElementName = "step";
        public const string ActionsElementName = "actions";
        public const string DescriptionElementName = "description";

        public const string IdAttributeName = "id";
        public const string GuidAttributeName = "guid";
        public const string NameAttributeName = "name";
        public const string UrlAttributeName = "url";
        public const string OrderAttributeName = "order";
        public const string WarningThresholdAttributeName = "warningThreshold";
        public const string CriticalThresholdAttributeName = "criticalThreshold";

        /// <summary>
        /// When set, file download actions are left out of the steps that are read.
        /// </summary>
        public static bool SkipFileDownloadActions { get; set; }

        private RecordingStep2XML() { }

        public static XElement ToXML(RecordingStep step)
        {
            var stepElement = new XElement(StepElementName,
                new XAttribute(IdAttributeName, step.StepId),
                new XAttribute(GuidAttributeName, step.Guid),
                new XAttribute(NameAttributeName, step.Name),
                new XAttribute(UrlAttributeName, step.Url ?? string.Empty),
                new XAttribute(OrderAttributeName, step.Order),
                new XAttribute(WarningThresholdAttributeName, step.WarningThreshold),
                new XAttribute(CriticalThresholdAttributeName, step.CriticalThreshold));

            if (!string.IsNullOrEmpty(step.Description))
            {
                stepElement.Add(new XElement(DescriptionElementName, step.Description));
            }

            // Dummy actions give null and are left out.
            stepElement.Add(new XElement(ActionsElementName, step.Actions.Select(action => Action2XML.ToXML(action))));
            return stepElement;
        }

        public static RecordingStep FromXML(XElement element, Version xmlStructureVersion)
        {
            if (element.Name != StepElementName)
            {
                throw new XmlSyntaxException(string.Format("Element for step has wrong name: {0}", element.Name));
            }

            var step = new RecordingStep((string)element.Attribute(NameAttributeName), (string)element.Attribute(UrlAttributeName));
            if (element.Attribute(IdAttributeName) != null)
            {
                step.StepId = (int)element.Attribute(IdAttributeName);
            }
            if (element.Attribute(GuidAttributeName) != null)
            {
                step.Guid = (Guid)element.Attribute(GuidAttributeName);
            }
            if (element.Attribute(OrderAttributeName) != null)
            {
                step.Order = (int)element.Attribute(OrderAttributeName);
            }
            if (element.Attribute(WarningThresholdAttributeName) != null)
            {
                step.WarningThreshold = (TimeSpan)element.Attribute(WarningThresholdAttributeName);
            }
            if (element.Attribute(CriticalThresholdAttributeName) != null)
            {
                step.CriticalThreshold = (TimeSpan)element.Attribute(CriticalThresholdAttributeName);
            }
            if (element.Element(DescriptionElementName) != null)
            {
                step.Description = (string)element.Element(DescriptionElementName);
            }

            var actionsElement = element.Element(ActionsElementName);
            if (actionsElement != null)
            {
                foreach (XElement actionElement in actionsElement.Elements(Action2XML.ActionElementName))
                {
                    ActionBase action = Action2XML.FromXML(actionElement, xmlStructureVersion);
                    if (action != null && !(SkipFileDownloadActions && action is ActionFileDownload))
                    {
                        step.AddAction(action);
                    }
                }
            }
            return step;
        }
    }
}
