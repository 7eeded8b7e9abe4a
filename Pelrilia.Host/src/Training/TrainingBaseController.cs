/*
 * Empty abstract base for training-area controllers; everything comes from BaseApiController.
 */
namespace Pelrilia.Host.Controllers.Training;

public abstract class TrainingBaseController : BaseApiController
{
}
