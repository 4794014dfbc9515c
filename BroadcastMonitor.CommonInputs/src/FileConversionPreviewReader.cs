using System.Diagnostics;
using System.Globalization;
namespace BroadcastMonitor.CommonInputs;
/// <summary>Extracts one preview frame during file-input preparation.</summary>
public static class FileConversionPreviewReader
{
    /// <summary>Starts FFmpeg and reads exactly one bounded PNG from a time-limited standard-output stream.</summary>
    /// <param name="executable">The verified FFmpeg executable path.</param><param name="media">The selected source and video stream.</param><param name="seconds">The inspected source time.</param><param name="token">The preparation cancellation token.</param><returns>The encoded PNG frame.</returns>
    /// <exception cref="ArgumentOutOfRangeException">The source time is negative or not finite.</exception>
    /// <exception cref="IOException">FFmpeg could not be started, reported a preview error, or exceeded the size limit.</exception>
    /// <exception cref="OperationCanceledException">The preview did not complete within eight seconds or the owner cancelled it.</exception>
    public static async Task<byte[]> ReadAsync(string executable,ConversionMedia media,double seconds,CancellationToken token)
    {
        if(!double.IsFinite(seconds)||seconds<0)throw new ArgumentOutOfRangeException(nameof(seconds));
        // One linked source carries both the owner's cancellation and the eight-second limit, so
        // every wait below stops on either.
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(token);deadline.CancelAfter(TimeSpan.FromSeconds(8));var startInfo=new ProcessStartInfo(executable)
        {UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        // Seeking before the input is opened avoids decoding from the start; one thread each keeps
        // the helper light. The scale keeps display aspect within 480x270 with even sides of at
        // least 2, so 16:9 gives 480x270 and 4:3 gives 360x270.
        foreach(string a in new[]{"-hide_banner","-nostdin","-v","error","-filter_threads","1","-threads","1","-ss",
            seconds.ToString("R",CultureInfo.InvariantCulture),"-i",media.Path,"-map","0:"+media.Video.Index,"-an","-sn",
            "-dn","-frames:v","1","-vf","scale=w='max(2,trunc(min(480,270*dar)/2)*2)':h='max(2,trunc(min(270,480/dar)/2)*2)',setsar=1",
            "-threads","1","-c:v","png","-f","image2pipe","pipe:1"})startInfo.ArgumentList.Add(a);
        deadline.Token.ThrowIfCancellationRequested();
        // Killing the whole process tree may race with a normal exit, so the two exceptions that
        // race can raise are ignored.
        using var process=Process.Start(startInfo)??throw new IOException("Could not start the source preview.");Action terminate=()=>
        {try{if(!process.HasExited)process.Kill(true);}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}};
        using var kill=deadline.Token.Register(terminate);
        // Standard output is copied into memory up to 2 MiB, and a larger image ends the read with
        // an error.
        using var output=new MemoryStream();string error="";var copy=((Func<Task>)(async()=>{byte[] buffer=new byte[8192];int count;
            while((count=await process.StandardOutput.BaseStream.ReadAsync(buffer,deadline.Token).ConfigureAwait(false))>0)
            {if(output.Length+count>2*1024*1024)throw new IOException("Source preview exceeded its size limit.");output.Write(buffer,0,count);}}))();
        // Standard error is drained at the same time so a full pipe cannot stall the helper; only
        // the last 8192 characters are kept for the error message.
        var drain=((Func<Task>)(async()=>{var buffer=new char[2048];int count;
            while((count=await process.StandardError.ReadAsync(buffer.AsMemory(),deadline.Token).ConfigureAwait(false))>0)
            {error+=new string(buffer,0,count);if(error.Length>8192)error=error[^8192..];}}))();
        // Faulted readers terminate the helper so that the other transfer and the exit wait can finish.
        foreach(Task watchedTransfer in new[]{copy,drain})watchedTransfer.ContinueWith(_=>terminate(),
            CancellationToken.None,TaskContinuationOptions.NotOnRanToCompletion|TaskContinuationOptions.NotOnCanceled|
            TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
        try{await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);await Task.WhenAll(copy,drain).ConfigureAwait(false);
            // A zero exit code with no bytes is still treated as a failed preview.
            if(process.ExitCode!=0||output.Length==0)throw new IOException("Source preview unavailable. "+error);
            return output.ToArray();}
        finally
        {
        // Both transfer and drain are awaited before the ffmpeg process/source may be disposed.
        terminate();await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        // Cancellation from our own deadline is expected here once the process is killed; any
        // other failure still propagates.
        try{await Task.WhenAll(copy,drain).ConfigureAwait(false);}catch(OperationCanceledException)when(deadline.IsCancellationRequested){}
        }
    }
}
