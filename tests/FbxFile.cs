using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

// The FBX stand-in keeps one global scene, so the exports of two tests must not overlap.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Bfres.Tests
{
    /// <summary>
    /// Reads back the ASCII FBX files that the exporter writes: objects by type and name, what
    /// is connected to what, properties and arrays.
    /// </summary>
    internal class FbxFile
    {
        public readonly Element Root = new Element();
        private readonly List<string[]> connections = new List<string[]>();

        public class Element
        {
            public string Name;
            public string Value;
            public List<Element> Children = new List<Element>();

            public Element this[string name] => Children.Find(x => x.Name == name);

            public long Id => long.Parse(Value.Split(',')[0]);

            public double[] Array => this["a"].Value.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();

            public double[] Property(string name) => this["Properties70"].Children
                .First(x => x.Value.StartsWith($"\"{name}\","))
                .Value.Split(',').Skip(4).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        }

        public FbxFile(string fileName)
        {
            var open = new Stack<Element>();
            open.Push(Root);
            foreach (string line in File.ReadAllLines(fileName).Select(x => x.Trim()).Where(x => x.Length > 0 && x[0] != ';'))
            {
                if (line == "}")
                {
                    open.Pop();
                    continue;
                }
                int colon = line.IndexOf(':');
                var element = new Element() { Name = line.Substring(0, colon), Value = line.Substring(colon + 1).Trim() };
                open.Peek().Children.Add(element);
                if (element.Value.EndsWith("{"))
                {
                    element.Value = element.Value.TrimEnd('{').Trim();
                    open.Push(element);
                }
            }
            connections = Root["Connections"].Children.Select(x => x.Value.Replace("\"", "").Split(',').Select(y => y.Trim()).ToArray()).ToList();
        }

        public IEnumerable<Element> Objects(string type) => Root["Objects"].Children.Where(x => x.Name == type);

        /// <summary>
        /// The object of that type whose name, after its class prefix, is name.
        /// </summary>
        public Element Object(string type, string name) => Objects(type).Single(x => x.Value.Split(',')[1].Trim().EndsWith($"::{name}\""));

        /// <summary>
        /// The id of a model's parent model, 0 for the scene's root.
        /// </summary>
        public long ParentOf(Element model) => connections
            .Where(x => x[0] == "OO" && x[1] == model.Id.ToString())
            .Select(x => long.Parse(x[2]))
            .Single(x => x == 0 || Objects("Model").Any(y => y.Id == x));

        /// <summary>
        /// The objects of a type that are connected to parent, through property when it is given.
        /// </summary>
        public List<Element> Connected(Element parent, string type, string property = null) => connections
            .Where(x => x[2] == parent.Id.ToString() && (property == null || x.Length > 3 && x[3] == property))
            .SelectMany(x => Objects(type).Where(y => y.Id.ToString() == x[1])).ToList();

        /// <summary>
        /// The key values of a bone's channel in a take, as "R", "d|Z".
        /// </summary>
        public double[] Keys(string take, string bone, string curveNode, string axis)
        {
            var layer = Connected(Object("AnimationStack", take), "AnimationLayer").Single();
            string boneId = Object("Model", bone).Id.ToString();
            var node = Connected(layer, "AnimationCurveNode").Single(x =>
                x.Value.Contains($"::{curveNode}\"") && connections.Any(c => c[1] == x.Id.ToString() && c[2] == boneId));
            return Connected(node, "AnimationCurve", axis).Single()["KeyValueFloat"].Array;
        }
    }
}
