/*
 * Common FluentValidation base for validators; it adds no rules itself.
 */
using FluentValidation;

namespace Pelrilia.Application.Common.Validation;

public abstract class CustomValidator<T> : AbstractValidator<T>
{
}
