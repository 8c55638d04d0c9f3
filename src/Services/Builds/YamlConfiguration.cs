/*
 * Converts project YAML text into BuildConfiguration objects and back. Parse loads the text into a
 * YamlDotNet stream and turns each document into one configuration through ParseDocument, which
 * passes each environment entry to ParseVariable. Expect checks the shape of every node it is
 * given and throws a YamlParseException that carries the node's start position. Library errors
 * raised while loading are also rethrown as YamlParseException, so callers only need to handle one
 * exception type for bad input. Serialize goes the other way and builds a single mapping document
 * from a configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Landedex.Models;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;

namespace Landedex.Services.Builds
{
    /// <summary>
    /// Bad YAML, with the line and column where it fails; a bad request when it reaches a caller.
    /// </summary>
    public class YamlParseException : BusinessLogicException
    {
        /// <summary>
        /// Line and Column are the position reported by the parser or by the failing node, and they
        /// also appear in the message text.
        /// </summary>
        public int Line { get; }
        public int Column { get; }

        public YamlParseException(string message, int line, int column) : base($"{message} (line {line}, column {column})")
        {
            Line = line;
            Column = column;
        }
    }

    /// <summary>
    /// Reads and writes a project's YAML: "version", "image" (one name or a list) and
    /// "environment" (plain values, or a mapping with "secure" for an encrypted one). Each YAML
    /// document is one configuration.
    /// </summary>
    public static class YamlConfiguration
    {
        public static List<BuildConfiguration> Parse(string yaml)
        {
            var stream = new YamlStream();
            // The scanner is kept in its own variable so its current position can still be read in
            // the InvalidOperationException handler. A null input is read as empty text.
            var scanner = new Scanner(new StringReader(yaml ?? ""));
            try
            {
                stream.Load(new Parser(scanner));
            }
            catch (YamlException ex)
            {
                // The inner exception's message is used when there is one; otherwise the outer
                // message is used.
                throw new YamlParseException(ex.InnerException?.Message ?? ex.Message, (int)ex.Start.Line, (int)ex.Start.Column);
            }
            catch (InvalidOperationException)
            {
                // The scanner fails this way on some unclosed flow collections.
                throw new YamlParseException("Unexpected end of a flow collection", (int)scanner.CurrentPosition.Line, (int)scanner.CurrentPosition.Column);
            }

            // Each YAML document gives one configuration, in document order, so text with three
            // documents yields three configurations.
            return stream.Documents.Select(d => ParseDocument(d.RootNode)).ToList();
        }

        public static string Serialize(BuildConfiguration configuration)
        {
            var root = new YamlMappingNode();
            // A null or empty version is left out of the output.
            if (!string.IsNullOrEmpty(configuration.VersionFormat))
                root.Add("version", configuration.VersionFormat);

            // One image is written as a scalar and several as a sequence, which are the two forms
            // ParseDocument accepts. With no images the key is omitted.
            if (configuration.Images.Count == 1)
                root.Add("image", configuration.Images[0]);
            else if (configuration.Images.Count > 1)
                root.Add("image", new YamlSequenceNode(configuration.Images.Select(i => new YamlScalarNode(i))));

            if (configuration.EnvironmentVariables.Count > 0)
            {
                var environment = new YamlMappingNode();
                foreach (var variable in configuration.EnvironmentVariables)
                {
                    // An encrypted variable becomes a mapping with a single "secure" key, which is
                    // the form ParseVariable reads back as encrypted. Null values are written as
                    // empty strings.
                    environment.Add(variable.Name, variable.IsEncrypted
                        ? new YamlMappingNode { { "secure", variable.Value ?? "" } }
                        : new YamlScalarNode(variable.Value ?? ""));
                }
                root.Add("environment", environment);
            }

            // The saved text has its line endings made "\n" and the trailing document-end marker
            // and whitespace stripped, then exactly one newline is added.
            var writer = new StringWriter();
            // The false argument tells Save not to assign anchors.
            new YamlStream(new YamlDocument(root)).Save(writer, false);
            // Save ends the document with "..."; a project's YAML is a single document.
            return writer.ToString().Replace("\r\n", "\n").TrimEnd().TrimEnd('.').TrimEnd() + "\n";
        }

        private static BuildConfiguration ParseDocument(YamlNode rootNode)
        {
            var configuration = new BuildConfiguration();
            // A document whose root is an empty scalar yields a configuration with default values
            // instead of an error.
            if (rootNode is YamlScalarNode scalar && string.IsNullOrEmpty(scalar.Value))
                return configuration;

            foreach (var entry in Expect<YamlMappingNode>(rootNode, "The configuration must be a mapping"))
            {
                // Keys other than version, image and environment are ignored.
                switch (((YamlScalarNode)entry.Key).Value)
                {
                    case "version":
                        configuration.VersionFormat = Expect<YamlScalarNode>(entry.Value, "\"version\" must be a value").Value;
                        break;
                    case "image":
                        // A sequence gives one image per item, and every item must be a scalar.
                        // Any other node must be a scalar and gives a one-element list.
                        configuration.Images = entry.Value is YamlSequenceNode images
                            ? images.Select(i => Expect<YamlScalarNode>(i, "Each image must be a name").Value).ToList()
                            : new List<string> { Expect<YamlScalarNode>(entry.Value, "\"image\" must be a name or a list").Value };
                        break;
                    case "environment":
                        // Variables are appended to the configuration's existing list in document
                        // order.
                        foreach (var variable in Expect<YamlMappingNode>(entry.Value, "\"environment\" must be a mapping"))
                        {
                            configuration.EnvironmentVariables.Add(ParseVariable(((YamlScalarNode)variable.Key).Value, variable.Value));
                        }
                        break;
                }
            }

            return configuration;
        }

        private static SecurableVariable ParseVariable(string name, YamlNode value)
        {
            if (value is YamlMappingNode mapping)
            {
                // This looks up the "secure" entry. If there is none, the mapping itself is passed
                // to Expect, which then fails with the "secure" message at the mapping's position.
                // A mapping value always marks the variable as encrypted.
                var secure = mapping.Children.FirstOrDefault(c => ((YamlScalarNode)c.Key).Value == "secure").Value;
                return new SecurableVariable { Name = name, Value = Expect<YamlScalarNode>(secure ?? value, "\"secure\" must be a value").Value, IsEncrypted = true };
            }

            return new SecurableVariable { Name = name, Value = Expect<YamlScalarNode>(value, $"\"{name}\" must be a value").Value };
        }

        /// <summary>
        /// Expect returns the node cast to T, or throws a YamlParseException at the node's start
        /// line and column when the node has a different type.
        /// </summary>
        private static T Expect<T>(YamlNode node, string message) where T : YamlNode
        {
            var result = node as T;
            if (result == null)
                throw new YamlParseException(message, (int)node.Start.Line, (int)node.Start.Column);

            return result;
        }
    }
}
