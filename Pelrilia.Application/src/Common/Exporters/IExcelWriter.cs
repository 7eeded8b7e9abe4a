/*
 * Declares turning a list of items of any type into a Stream that is returned to the caller.
 */
using Pelrilia.Application.Common.Interfaces;

namespace Pelrilia.Application.Common.Exporters;

public interface IExcelWriter : ITransientService
{
    Stream WriteToStream<T>(IList<T> data);
}
