/*
 * Collects requirement XML nodes that passed or failed; all requirements are met only when no
 * failure was recorded.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml;

public class RequirementsResult
{
    public List<XmlNode> successes = new List<XmlNode>();

    public List<XmlNode> failures = new List<XmlNode>();

    public bool MeetsAllRequirements()
    {
        return this.failures.Count <= 0;
    }
}
