/*
 * Holds the shared state for downloading: RequestState carries the per-request buffer, decoder and
 * stream, and CONTEXT gathers settings, paths, version records and progress counters. The
 * RequestState constructor copies the context's allDone event reference, so both point at the same
 * ManualResetEvent. CONTEXT, VERSIONINFO and PLUGINS are structs, so assigning one copies its
 * fields.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using System.Net;
using System.Threading;
using LANDETRO.Common.AutoUpdate.Base;

namespace LANDETRO.Common.AutoUpdate
{
///<summary>
///to manege asynch downloading of data
///</summary>
    class RequestState
    {
        /// <summary>
        /// Fixed chunk size, so each read into BufferRead can return at most 1024 bytes.
        /// </summary>
        private const int BufferSize = 1024;

        // Constructors
        public RequestState(ref CONTEXT context)
        {
            // Allocated once here, so the same buffer is reused for every chunk of this request.
            BufferRead = new byte[BufferSize];
            RequestData = new StringBuilder(String.Empty);
            Request = null;
            ResponseStream = null;
            PostData = "";
            // This copies only the reference, so a Set or Reset through either object is seen
            // through the other.
            allDone = context.allDone;
        }

        // Member Variables
        public StringBuilder RequestData;
        public byte[] BufferRead;

        public WebRequest Request;

        public Stream ResponseStream;

        // Create Decoder for appropriate enconding type.
        public Decoder StreamDecode = Encoding.UTF8.GetDecoder();

        public string PostData;

        public ManualResetEvent allDone;
    }

    /// <summary>
    /// As a value type, a copy of CONTEXT gets its own scalars and strings but still shares the
    /// lists, hashtable, events and aucore object with the original.
    /// </summary>
    struct CONTEXT
    {
        public string engineid;
        public string workingdirectorybase;
        public string basename;
        public bool checkupdates;
        public string remotepath;
        public string user;
        public string password;
        public bool proxyenabled;
        public string proxyeserver;
        public int proxyport;
        public bool proxyauthenabled;
        public string proxyuser;
        public string proxypw;
        public bool differentialupdate;
        public string licensekey;
        public string administratoremail;
        public string prodcode;
        public string prodver;
        public string build;
        public string installID;
        public ArrayList serverlist;
        public Random random;
        public string current_server;
        public string engine_directory;
        public string local_version_file;
        public string local_version_file_tmp;
        public string local_version_file_checked;
        /// <summary>
        /// VERSIONINFO is a struct, so each CONTEXT copy holds separate local and remote version
        /// values.
        /// </summary>
        public VERSIONINFO local_version;
        public VERSIONINFO remote_version;
        public string local_full_file_tmp;
        public string version_file_name;
        public string full_file_name;
        public string full_file_name_inner;
        public string patch_file_name;
        public string local_full_patch_path;
        public string remote_baseurl;
        public string remote_version_file;
        public string remote_full_file;
        public string postdata;
        public string remoteurl;
        public string localdownloadpath;
        public ManualResetEvent allDone;
        public ManualResetEvent stopevent;
        public ArrayList accepted_content_type;
        public long content_length;
        public long bytes_received_total;
        public long bytes_received_in_last_request;
        public bool internal_use_http_resume;
        public DateTime last_modified_first_part;
        public DateTime last_modified_last_part;
        public HttpStatusCode http_status_code;
        public bool download_first_part;
        public string content_range;
        public string content_uri;
        public string unzip_source_file;
        public string unzip_target_dir;
        public bool unzip_unzpiped_noerror;
        public Hashtable parm;
        public IAUCoreContext aucore;
    }

    /// <summary>
    /// Value type with two string fields and no behaviour.
    /// </summary>
    struct PLUGINS
    {
        public string diffassembly;
        public string diffobjectclass;
    }

    struct VERSIONINFO
    {
        /// <summary>
        /// An unsigned version number cannot be negative; it ranges from 0 to uint.MaxValue.
        /// </summary>
        public uint version;
        public string md5;
        public uint oldestpatch;
        public bool nopatch;
        public string diffmethod;
    }
}
