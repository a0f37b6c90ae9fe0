/*
 * Appends chat messages to the Messages table and reads back the latest ones of a conversation.
 * Each call opens and disposes its own connection, so DatabaseInitializer.Initialize must have
 * created the table first.
 */
using Apricot.Core.Models;

namespace Apricot.Data.Repositories;

public class ConversationRepository
{
    public void AddMessage(string conversationId, string role, string content)
    {
        using var connection = DatabaseInitializer.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO Messages (ConversationId, Role, Content, Timestamp)
            VALUES ($conversationId, $role, $content, $timestamp)
            """;
        command.Parameters.AddWithValue("$conversationId", conversationId);
        command.Parameters.AddWithValue("$role", role);
        command.Parameters.AddWithValue("$content", content);
        // Timestamps are stored as UTC round-trip text, but reads order by the autoincrement Id,
        // so two messages with equal times still keep their order.
        command.Parameters.AddWithValue("$timestamp", DateTime.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The last <paramref name="limit"/> messages of the conversation, oldest first.
    /// </summary>
    public List<ChatMessage> GetConversationHistory(string conversationId, int limit)
    {
        using var connection = DatabaseInitializer.OpenConnection();
        using var command = connection.CreateCommand();
        // Reads newest first so that LIMIT keeps the latest rows; for example, ids 1 to 5 with
        // limit 2 read 5 and then 4.
        command.CommandText = """
            SELECT Role, Content FROM Messages
            WHERE ConversationId = $conversationId
            ORDER BY Id DESC
            LIMIT $limit
            """;
        command.Parameters.AddWithValue("$conversationId", conversationId);
        command.Parameters.AddWithValue("$limit", limit);

        var messages = new List<ChatMessage>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            messages.Add(new ChatMessage { Role = reader.GetString(0), Content = reader.GetString(1) });
        // Turns the newest-first read back into oldest-first order, so the example above returns 4
        // and then 5.
        messages.Reverse();
        return messages;
    }
}
