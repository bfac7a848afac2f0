using System;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace WindowsFormsApplication3
{
    static class Program
    {
        /// <summary>
        /// Runs the flow stored in the "value" attribute of the given object: every start shape (one
        /// that no shape names in its success, failure or completion items) and what follows it.
        /// The shapes go back with their colours, and the flow's TestFailed is the exit code.
        /// </summary>
        static int Main(string[] args)
        {
            int objectKey = Int32.Parse(args[0]);
            execute flow = new execute(objectKey);
            XElement shapes = flow.returnObjecAttrValueFromRepository(objectKey, "value", ExecutionFlowExe.Properties.Settings.Default.RepConnectionString);

            var namedShapes = shapes.Descendants("XML_Serializer_Tag")
                .SelectMany(shape => new[] { "shapeToExecuteOnSuccess", "shapeIDToExecuteOnFailure", "shapeToExecuteOnCompletion" }.Select(link => shape.Element(link).Value))
                .Where(link => link != "")
                .SelectMany(link => JObject.Parse(link)["items"].Select(item => item["name"].Value<string>()))
                .ToList();
            foreach (XElement shape in shapes.Descendants("XML_Serializer_Tag"))
                shape.SetElementValue("fillColor", "white");
            foreach (XElement shape in shapes.Descendants("XML_Serializer_Tag").Where(shape => !namedShapes.Contains(shape.Element("id").Value)).ToList())
                flow.executeShape(shape, shapes);

            WriteToLog log = new WriteToLog();
            log.SaveObjectAttributeToRepository(objectKey, "value", shapes.ToString());
            log.SaveObjectAttributeToRepository(objectKey, "TestFailed", flow.TestFailed);
            flow.SaveTestToLogHistory(objectKey);
            return Int32.Parse(flow.TestFailed);
        }
    }
}
