/*
 * Publishes a host object in the COM running object table under a GUID chosen for each instance,
 * writes that GUID to the session file, and runs actions by launching a separate worker
 * executable. Each request travels as a JSON file in the request folder. Run reads the matching
 * ".response" file, deletes both files, and turns a false Ok into an exception. Dispose revokes
 * the registration and deletes the session file only while it still holds this instance's GUID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
namespace BelteNex.Laboratorio {
    /// <summary>Registers the host object for the session and runs requests in a separate worker process.</summary>
    public sealed class WorkerClient : IDisposable {
        [DllImport("oleaut32.dll", PreserveSig=false)] static extern void RegisterActiveObject([MarshalAs(UnmanagedType.IUnknown)] object value, ref Guid clsid, uint flags, out uint cookie);
        [DllImport("oleaut32.dll", PreserveSig=false)] static extern void RevokeActiveObject(uint cookie, IntPtr reserved);
        /// <summary>
        /// A cookie of 0 marks the object as unregistered or already revoked, so repeated Dispose
        /// calls do nothing.
        /// </summary>
        uint cookie; readonly string root; readonly Guid guid=Guid.NewGuid();
        /// <summary>
        /// A local copy of the GUID is needed because the field is readonly and cannot be passed by
        /// ref; flags 0 requests a strong registration.
        /// </summary>
        public WorkerClient(object host, string root) { this.root=root; var id=guid; RegisterActiveObject(host, ref id, 0, out cookie); Directory.CreateDirectory(RuntimePaths.StoreRoot); File.WriteAllText(RuntimePaths.SessionFile, guid.ToString()); }
        public async Task<Dictionary<string, object>> Run(string action, Dictionary<string, object> options, Dictionary<string, object> credentials = null) {
            var requests=RuntimePaths.RequestFolder; Directory.CreateDirectory(requests);
            string path = Path.Combine(requests, Guid.NewGuid().ToString("N")+".json");
            var serializer=new System.Web.Script.Serialization.JavaScriptSerializer();
            File.WriteAllText(path, serializer.Serialize(new { session=guid.ToString(), action, options }));
            // Standard input is redirected only when credentials are given, so credentials reach
            // the worker through the pipe and never through the request file.
            var start = new ProcessStartInfo(Path.Combine(root, "worker-bin", "BelteNex.Lab.Worker.exe"), "\""+path+"\"") { UseShellExecute=false, CreateNoWindow=true, WorkingDirectory=root, RedirectStandardInput=credentials!=null };
            // Waiting on a thread-pool thread keeps the caller's thread free. If the worker exits
            // without writing a response, the exception leaves the request file in place.
            using(var worker=Process.Start(start)) { if(credentials!=null) { await worker.StandardInput.WriteAsync(serializer.Serialize(credentials)); worker.StandardInput.Close(); } await Task.Run(()=>worker.WaitForExit()); if(!File.Exists(path+".response")) throw new InvalidOperationException("O motor de produção encerrou sem resposta. Consulte o suporte."); }
            var response=serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path+".response")); File.Delete(path); File.Delete(path+".response");
            // The response must contain Ok, and its Message becomes the exception text when Ok is
            // false.
            if(!Convert.ToBoolean(response["Ok"])) throw new InvalidOperationException(Convert.ToString(response["Message"])); return response;
        }
        public void Dispose() { if(cookie!=0) { RevokeActiveObject(cookie, IntPtr.Zero); cookie=0; try { var sessionFile=RuntimePaths.SessionFile; if(File.Exists(sessionFile) && File.ReadAllText(sessionFile)==guid.ToString()) File.Delete(sessionFile); } catch {} } }
    }
}
