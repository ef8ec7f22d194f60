/*
 * Disposable sink recording named numeric metrics under a category.
 */
using System;

public interface IMetricSink : IDisposable
{
    void Record(string category, string name, double value);
}
