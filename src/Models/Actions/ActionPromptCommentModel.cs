/*
 * Declares a model class with no properties, so it holds no values.
 */
namespace LanraTec.Models.Actions
{
    public class ActionPromptCommentModel
    {
    }
}
