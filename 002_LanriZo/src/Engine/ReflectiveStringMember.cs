/*
 * Checks that a reflected member and the values read from it are strings, using a one-way state
 * machine. The member stays Unknown until TryBind sees the declared type, then becomes Ready or
 * Unsupported, and Unsupported never reverts. Callers bind once, then pass each raw value to
 * TryInterpret. Any rejection, whether from the declared type, a runtime value or TryReject,
 * disables the member and keeps that reason. Counters track successful reads, reads skipped while
 * unbound or disabled, and mismatches.
 */
using System;

namespace LanriZo.Engine;

/// <summary>
/// Strict reflected member that is only semantically valid for System.String.
/// It does not catch reflection or invocation exceptions. A declared-type
/// mismatch disables the member. A concrete-value mismatch disables it too.
/// </summary>
public sealed class ReflectiveStringMember
{
    public enum BindingState
    {
        Unknown,
        Ready,
        Unsupported
    }

    public ReflectiveStringMember(string memberName)
    {
        if (string.IsNullOrWhiteSpace(memberName))
            throw new ArgumentException("Member name cannot be empty.", nameof(memberName));
        MemberName = memberName;
    }

    public string MemberName { get; }
    public string BoundTypeName { get; private set; } = "n/a";
    public string BoundFrom { get; private set; } = string.Empty;
    public string UnsupportedReason { get; private set; } = string.Empty;
    public BindingState State { get; private set; }
    public long Mismatches { get; private set; }
    public long SkippedReads { get; private set; }
    public long Reads { get; private set; }

    /// <summary>
    /// Only the first call made in state Unknown inspects the type; afterwards the cached outcome
    /// is returned and both arguments are ignored.
    /// </summary>
    public bool TryBind(Type memberType, string boundFrom)
    {
        if (State == BindingState.Ready)
        {
            return true;
        }
        if (State == BindingState.Unsupported)
        {
            return false;
        }
        if (memberType == null)
        {
            Disable("成员不存在");
            return false;
        }
        BoundTypeName = memberType.FullName ?? memberType.Name;
        if (memberType != typeof(string))
        {
            Disable("成员实际类型 " + BoundTypeName + " 不是 System.String");
            return false;
        }

        BoundFrom = boundFrom ?? string.Empty;
        State = BindingState.Ready;
        return true;
    }

    public bool TryInterpret(
        object rawValue,
        out string value,
        out string failure,
        out bool disabledNow)
    {
        value = null;
        failure = string.Empty;
        disabledNow = false;
        if (State == BindingState.Unsupported)
        {
            SkippedReads++;
            failure = UnsupportedReason;
            return false;
        }
        if (State != BindingState.Ready)
        {
            SkippedReads++;
            failure = "尚未绑定成员类型";
            return false;
        }

        Reads++;
        // A null value counts as a successful read with value null.
        if (rawValue == null)
        {
            return true;
        }
        if (rawValue is string text)
        {
            value = text;
            return true;
        }

        Type actual = rawValue.GetType();
        failure = "运行期值类型 " + (actual.FullName ?? actual.Name) + " 不是 System.String";
        // disabledNow is true only for the call that performs the transition to Unsupported.
        disabledNow = Disable(failure);
        return false;
    }

    public void NoteSkippedRead()
    {
        SkippedReads++;
    }

    /// <summary>
    /// Lets a caller disable the member for its own reason. On an already disabled member, it
    /// counts a skipped read instead and keeps the first reason.
    /// </summary>
    public bool TryReject(string reason)
    {
        if (State == BindingState.Unsupported)
        {
            SkippedReads++;
            return false;
        }
        return Disable(reason);
    }

    /// <summary>
    /// Returns true only on the transition into Unsupported, and that state is never left, so
    /// Mismatches is at most one per instance.
    /// </summary>
    private bool Disable(string reason)
    {
        if (State == BindingState.Unsupported)
        {
            return false;
        }
        State = BindingState.Unsupported;
        UnsupportedReason = reason ?? string.Empty;
        Mismatches++;
        return true;
    }
}
