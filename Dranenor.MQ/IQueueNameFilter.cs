/*
 * Declares a name-matching contract: prefix strings, a match test, an identifier.
 */
using System;

namespace Dranenor.MQ
{
    public interface IQueueNameFilter
    {
        String[] NamePrefix { get; }
        Boolean IsMatch(String name);
        String UniqueId { get; }
    }
}
