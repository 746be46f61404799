/*
 * Tags code with a plugin's name, publisher and description, which the constructor stores in
 * read-only fields.
 */
using System;

namespace Unity.Licensing.Server.Shared.Plugin;

public class PluginAttribute : Attribute
{
     public readonly string Name;
     public readonly string Publisher;
     public readonly string Description;

     public PluginAttribute(string name, string publisher, string description)
     {
          Name = name;
          Publisher = publisher;
          Description = description;
     }
}
