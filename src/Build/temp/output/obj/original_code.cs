/*
 * Uploads an invoice file to an HTTP endpoint and logs the reply, driven by five command-line
 * arguments. The console entry point builds a context and runs the script body. The script body
 * registers two routines and passes argv entries 1 to 5 to main. main builds the URL and a SHA-512
 * signature, then posts a multipart form through cURL. It echoes the response and appends it, with
 * a timestamp, to a local log file through addStringToFile.
 */
using System;
using System.Linq;
using Pchp.Core;
using Pchp.Core.Text;
using Pchp.Core.Reflection;
using Pchp.Core.Utilities;
using Peachpie.Library.Network;

internal abstract class ScriptRunner
{
    /// <summary>
    /// Returns the script's result as the exit code, or the status carried by an exit or die; the
    /// context is disposed on every path.
    /// </summary>
    static int Main(string[] args)
    {
        int exitCode = 0;
        Context ctx = Context.CreateConsole("program.php", args);
        try
        {
            // Run as shown always returns 1, so a normal finish exits with 1.
            exitCode = (int)a.program_php.Run(ctx, ctx.Globals, null, default(RuntimeTypeHandle));
        }
        catch (ScriptDiedException died)
        {
            // An exit or die in the script ends here, and its status becomes the process exit
            // code.
            exitCode = died.ProcessStatus(ctx);
        }
        catch (Exception unhandled)
        {
            // Only exceptions that the context does not report as handled escape Main.
            if (!ctx.OnUnhandledException(unhandled)) throw;
        }
        finally
        {
            ctx.Dispose();
        }

        return exitCode;
    }
}

namespace a
{
    [Pchp.Core.ScriptAttribute("program.php", 637921750874244192)]
    public abstract class program_php
    {
        #region Main

        /// <summary>
        /// Routine descriptors built by reflection on the exact parameter lists, so the two static
        /// methods below can be declared as script functions.
        /// </summary>
        internal static readonly RoutineInfo MainRoutine = RoutineInfo.CreateUserRoutine("main", typeof(program_php).GetMethod("main", new System.Type[] { typeof(Context), typeof(PhpValue), typeof(PhpValue), typeof(PhpValue), typeof(PhpValue), typeof(PhpValue) }).MethodHandle, System.Array.Empty<RuntimeMethodHandle>());

        internal static readonly RoutineInfo AddStringToFileRoutine = RoutineInfo.CreateUserRoutine("addStringToFile", typeof(program_php).GetMethod("addStringToFile", new System.Type[] { typeof(Context), typeof(PhpValue), typeof(PhpValue) }).MethodHandle, System.Array.Empty<RuntimeMethodHandle>());

        /// <summary>Script main method, used as an entry point.</summary>
        /// <param name="_ctx">Runtime context.</param>
        /// <param name="this">Self for class context, otherwise, main script's self.</param>
        /// <returns>Script's return value.</returns>
        public static long Run(Context _ctx, PhpArray _locals, object @this, RuntimeTypeHandle _absent)
        {
            // Marks this script as included in the context before its functions are declared.
            _ctx.OnInclude<program_php>();
            _ctx.DeclareFunction(MainRoutine);
            _ctx.DeclareFunction(AddStringToFileRoutine);
            // Index 0 of argv is skipped, so command-line arguments 1 to 5 become api_key, salt,
            // invoice_no, filepath and domain in that order.
            main(_ctx, Operators.GetItemValue(((PhpHashtable)(_locals))[@"argv"], (PhpValue)((long)(1))), Operators.GetItemValue(((PhpHashtable)(_locals))[@"argv"], (PhpValue)((long)(2))), Operators.GetItemValue(((PhpHashtable)(_locals))[@"argv"], (PhpValue)((long)(3))), Operators.GetItemValue(((PhpHashtable)(_locals))[@"argv"], (PhpValue)((long)(4))), Operators.GetItemValue(((PhpHashtable)(_locals))[@"argv"], (PhpValue)((long)(5))));
            return 1;
        }

        public static void main(Context _ctx, PhpValue api_key, PhpValue salt, PhpValue invoice_no, PhpValue filepath, PhpValue domain)
        {
            Operators.PassValue(ref api_key);
            Operators.PassValue(ref salt);
            Operators.PassValue(ref invoice_no);
            Operators.PassValue(ref filepath);
            Operators.PassValue(ref domain);
            // The file object is created before any request setup, with no MIME type or post name
            // given.
            global::Peachpie.Library.Network.CURLFile file = global::Peachpie.Library.Network.CURLFunctions.curl_file_create(filepath.AsString(_ctx), null, null);
            // Any empty value (null, empty string, "0") falls back to the default host.
            if (Operators.IsEmpty(domain))
            {
                domain = (PhpValue)(@"https://secure.invoicing.example");
            }

            // The endpoint path is appended with no separator check, so a domain ending in a slash
            // yields a double slash.
            var urlBlob = new PhpString.Blob();
            urlBlob.Add(domain, _ctx);
            urlBlob.Add(@"/v1/uploadinvoicefile");
            PhpString url = new PhpString(urlBlob);
            // Prints one pipe-separated line: two fixed asterisk fields, then invoice number, file
            // path, domain and final URL.
            Operators.Echo(@"***", _ctx);
            Operators.Echo(@"|", _ctx);
            Operators.Echo(@"***", _ctx);
            Operators.Echo(@"|", _ctx);
            Operators.Echo(invoice_no, _ctx);
            Operators.Echo(@"|", _ctx);
            Operators.Echo(filepath, _ctx);
            Operators.Echo(@"|", _ctx);
            Operators.Echo(domain, _ctx);
            Operators.Echo(@"|", _ctx);
            Operators.Echo(url, _ctx);
            Operators.Echo("\n", _ctx);
            global::Peachpie.Library.Network.CURLResource curl = global::Peachpie.Library.Network.CURLFunctions.curl_init(null);
            Peachpie.Library.Network.CURLFunctions.curl_setopt(Helpers.EmptyRuntimeTypeHandle, curl, CURLConstants.CURLOPT_URL, (PhpValue)url);
            Peachpie.Library.Network.CURLFunctions.curl_setopt(Helpers.EmptyRuntimeTypeHandle, curl, CURLConstants.CURLOPT_POST, PhpValue.True);
            // With RETURNTRANSFER set, curl_exec returns the body instead of printing it.
            Peachpie.Library.Network.CURLFunctions.curl_setopt(Helpers.EmptyRuntimeTypeHandle, curl, CURLConstants.CURLOPT_RETURNTRANSFER, PhpValue.True);
            // The signature input is salt, api_key and invoice_no joined by pipes; for example s,
            // k and 7 give "s|k|7".
            var hashBlob = new PhpString.Blob();
            hashBlob.Add(salt, _ctx);
            hashBlob.Add(@"|");
            hashBlob.Add(api_key, _ctx);
            hashBlob.Add(@"|");
            hashBlob.Add(invoice_no, _ctx);
            // Passing false requests the 128-character hex digest rather than raw bytes; it is
            // uppercased below before sending.
            PhpString hash = Pchp.Library.PhpHash.hash(@"sha512", new PhpString(hashBlob).ToBytes(_ctx), false);
            // A null digest becomes false, which converts to an empty string for the hash field.
            PhpValue hashValue = PhpString.IsNull(hash) ? PhpValue.False : (PhpValue)hash;
            // An array containing a CURLFile makes cURL send multipart form data with the file
            // attached as invoice_file.
            Peachpie.Library.Network.CURLFunctions.curl_setopt(Helpers.EmptyRuntimeTypeHandle, curl, CURLConstants.CURLOPT_POSTFIELDS, (PhpValue)new PhpArray{{ @"api_key", api_key.DeepCopy() }, { @"invoice_no", invoice_no.DeepCopy() }, { @"hash", (PhpValue)Pchp.Library.Strings.strtoupper(hashValue.AsString(_ctx)) }, { @"invoice_file", PhpValue.FromClass(file) }});
            PhpValue response = global::Peachpie.Library.Network.CURLFunctions.curl_exec(_ctx, curl);
            PhpValue httpcode = global::Peachpie.Library.Network.CURLFunctions.curl_getinfo(curl, CURLConstants.CURLINFO_HTTP_CODE);
            // The HTTP code is read before this call because the info needs the open handle.
            global::Peachpie.Library.Network.CURLFunctions.curl_close(_ctx, curl);
            var logBlob = new PhpString.Blob();
            logBlob.Add(Pchp.Library.Environment.PHP_EOL);
            logBlob.Add(Pchp.Library.Environment.PHP_EOL);
            // Timestamp as month/day/year and 12-hour time with am or pm.
            logBlob.Add(Pchp.Library.DateTime.DateTimeFunctions.date(_ctx, @"m/d/Y h:i:s a", Pchp.Library.DateTime.DateTimeFunctions.time()));
            logBlob.Add(@" For Invoice number ");
            logBlob.Add(invoice_no, _ctx);
            logBlob.Add(@" :- ");
            logBlob.Add(response, _ctx);
            // The path is relative to the process working directory.
            addStringToFile(_ctx, (PhpValue)new PhpString(logBlob), (PhpValue)@"./response.log");
            Operators.Echo(response, _ctx);
        }

        public static void addStringToFile(Context _ctx, PhpValue @string, PhpValue file_name)
        {
            Operators.PassValue(ref @string);
            // Mode "a" creates the file if absent and writes at its end, so each call appends.
            PhpValue handle = Pchp.Library.PhpPath.fopen(_ctx, null, file_name.AsString(_ctx), @"a") is PhpResource v_handle ? (PhpValue)v_handle : PhpValue.False;
            Pchp.Library.PhpPath.fwrite(_ctx, (PhpResource)Pchp.Core.Convert.AsObject(handle), Pchp.Core.Convert.ToPhpString(@string, _ctx), -1);
            Pchp.Library.PhpPath.fclose((PhpResource)Pchp.Core.Convert.AsObject(handle));
        }

        /// <summary>
        /// Used to call the script main code from within the subroutine.
        /// </summary>
        public static PhpValue RunValue(Context ctx, PhpArray locals, object @this, RuntimeTypeHandle self) => (PhpValue)Run(ctx, locals, @this, self);

        #endregion
    }
}
