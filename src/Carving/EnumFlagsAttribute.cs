/*
 * Empty Unity property attribute, applicable to enum types and fields.
 */
using System;
using UnityEngine;

namespace Carving
{
	[AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field)]
	public sealed class EnumFlagsAttribute : PropertyAttribute
	{
	}
}
