namespace RALVALIA.Infrastructure.Session;

public sealed partial class TalkLiveMarkerFile
{
    /// <summary>
    /// Moves the staging file over the marker, retrying a replace that another process holds up
    /// to <see cref="ReplaceAttempts"/> times; the last failure is thrown to the writer.
    /// </summary>
    private void ReplaceTarget(string stage)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(stage, FilePath, overwrite: true);
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException && attempt < ReplaceAttempts)
            {
                Thread.Sleep(20 * attempt);
            }
        }
    }
}
