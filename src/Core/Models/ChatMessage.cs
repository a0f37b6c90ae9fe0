/*
 * A stored chat turn: role text and content, both empty by default.
 */
namespace Apricot.Core.Models;

public class ChatMessage
{
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";
}
