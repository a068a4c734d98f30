/*
 * Holds an entity's set of tags as numeric values of TagEnum and answers membership queries for
 * it. A new Tag shares its config's tag list until the first add or remove, which switches it to a
 * private copy, and Reset goes back to the shared list. The static part maps names to TagEnum
 * values, and StaticInit must run before GetTagFromString or HasTagByString is used. Simulation
 * add and remove calls register the component with the global tag query.
 */
using System.Collections.Generic;
using System;
using System.Text;
using UnityEngine;

public class Tag {
	public List<ushort> tags;
	private List<ushort> m_modifiedTags;
	public EntityController ec;
	public static List<string> missingTags = new List<string> ();

	public Tag(EntityController ec) {
		this.ec = ec;
		// This starts as the config's own list, not a copy, so it must not be changed before
		// OnBeforeChangeTag has run.
		this.tags = ec.c.tagConfig.tags;
	}

	public EntityController GetEntity() {
		return ec;
	}

	public void OnAddedToSimulation() {
		Main.GetInstance().tagQuery.AddTag(this);
	}

	public void OnRemovedFromSimulation() {
		Main.GetInstance().tagQuery.RemoveTag(this);
	}

	/// <summary>
	/// Copy-on-write: the first change copies the shared config list so other users of that list
	/// keep their tags. Later changes reuse the same copy.
	/// </summary>
	private void OnBeforeChangeTag() {
		if (m_modifiedTags == null) {
			m_modifiedTags = new List<ushort>(tags);
		}
		tags = m_modifiedTags;
	}

	public void AddTag(TagEnum tagValue) {
		OnBeforeChangeTag();
		if (!tags.Contains((ushort)tagValue)) {
			tags.Add((ushort)tagValue);
		}
	}

	public void RemoveTag(TagEnum tagValue) {
		if (!tags.Contains((ushort)tagValue)) {
			throw new Exception("Missing tag: " + tagValue);
		}
		// The presence check comes first, so a failed removal throws without making a private
		// copy.
		OnBeforeChangeTag();
		tags.Remove((ushort)tagValue);
	}

	public bool HasTag(TagEnum tag) {
		return (tags.Contains((ushort)tag));
	}

	public bool HasTagByString(string tag)
	{
		// An unknown name maps to TagEnum.NULL, so this then reports whether the NULL tag is
		// present rather than throwing.
		return HasTag(Tag.GetTagFromString(tag));
	}

	public TagConfig Config() {
		return ec.c.tagConfig;
	}
	
	/// <summary>
	/// Dropping the copy makes the next change copy the config list again.
	/// </summary>
	public void Reset() {
		m_modifiedTags = null;
		tags = Config().tags;
	}

	public override string ToString()
	{
		StringBuilder sb = new StringBuilder();

		// Names are joined with ", ", for example "a, b". An empty list gives an empty string.
		bool isFirst = true;

		for (int i = 0; i < tags.Count; i++)
		{
			string tag = GetStringFromTag(((TagEnum)tags[i]));

			if (isFirst)
			{
				sb.Append(tag);
				isFirst = false;
			}
			else
			{
				sb.Append(string.Format(", {0}", tag));
			}
		}

		return sb.ToString();
	}

	public static bool IsTagDefined(string tag) 
	{
		if (!Enum.IsDefined(typeof(TagEnum), tag))
		{
			Debug.LogWarning("Trying to use a nonexistant enum value: " + tag );
			return false;
		}
		return true;
	}

	private static Dictionary<string, TagEnum> m_stringToTagLookups;

	public static TagEnum GetTagFromString(string strtag)
	{
		TagEnum enumValue;
		if (m_stringToTagLookups.TryGetValue(strtag, out enumValue)) {
			return enumValue;
		} else {
			DBG.Log("Missing tag lookup: " +  strtag,DBG.LogSeverity.ERROR);
			return TagEnum.NULL;
		}
	}

	/// <summary>
	/// Builds the name lookup by walking every value from NULL up to LAST_ELEMENT. Dictionary.Add
	/// throws if two values produce the same name.
	/// </summary>
	public static void StaticInit() {
		m_stringToTagLookups = new Dictionary<string, TagEnum>();
		for (TagEnum i = TagEnum.NULL; i <= TagEnum.LAST_ELEMENT; i++ ) {
			m_stringToTagLookups.Add(i.ToString(), i);
		}
	}

	public static string GetStringFromTag(TagEnum tag) {
		return Enum.GetName(typeof(TagEnum),tag);
	}

	public static string GetTagDescription(TagEnum tag) {
		return Main.gameConfig.tagDescriptions[tag].GetText();
	}

	/// <summary>
	/// Quick convenience method to check if an entity has a tag. If the entity doesn't have a tag component it won't throw a null errors, just returns false.
	/// </summary>
	/// <returns><c>true</c>, if entity has tag, <c>false</c> otherwise.</returns>
	/// <param name="go">The entity being checked.</param>
	/// <param name="tag">The tag being checked for.</param>
	public static bool HasTag(EntityController go, TagEnum tag)
	{
		Tag tagComponent = go.GetTagComponent();
		return tagComponent != null && tagComponent.HasTag (tag);
	}
}

/// <summary>
/// Compares enums directly and uses the enum's integer value as the hash.
/// </summary>
internal class TagEnumComparer : IEqualityComparer<TagEnum>
{
	public static readonly TagEnumComparer Instance = new TagEnumComparer();
	public bool Equals(TagEnum x, TagEnum y)
	{
		return x == y;
	}

	public int GetHashCode(TagEnum obj)
	{
		return (int)obj;
	}
}
