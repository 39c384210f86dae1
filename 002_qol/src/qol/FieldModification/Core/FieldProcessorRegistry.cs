using System;
using System.Collections.Generic;
using System.Reflection;
using qol.Utilities;

namespace qol.FieldModification.Core;

public interface IFieldProcessor
{
    bool CanProcess(object target, string field);
    // Throws when the value doesn't convert, before anything is written, so the field keeps its value.
    void Process(object target, string field, string value, FieldProcessorRegistry registry);
}

public class FieldProcessorRegistry
{
    private readonly List<IFieldProcessor> processors = new List<IFieldProcessor>();

    public int Count => processors.Count;

    public void Register(IFieldProcessor processor) => processors.Add(processor);

    // The first processor registered that accepts the target and field does the work.
    public void Set(object target, string field, string value) =>
        (processors.Find(p => p.CanProcess(target, field)) ?? throw new MissingFieldException(target.GetType().Name, field))
            .Process(target, field, value, this);

    public static FieldInfo FieldOf(object target, string field) =>
        target == null ? null : ReflectionHelpers.GetField(target.GetType(), field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
}
