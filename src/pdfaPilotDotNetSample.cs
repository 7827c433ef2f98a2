using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using CallasSoftware.PDFEngine;

namespace CallasSoftware.Sample
{
    class pdfaPilotDotNetSample
    {
        /// <summary>
        /// Highest percentage printed so far. Both progressCB overloads update it so that each
        /// percent step is printed only once.
        /// </summary>
        static uint lastval = 0;

        static void Main(string[] args)
        {
            int retVal = 0;

            try
            {
                CLib.TVersion version = new CLib.TVersion();
                CLib.PTB_LibAPIGetVersion(version);

                // Builds the suffix " (x64 threadSafe)", or only the flags that apply, or nothing
                // when neither applies.
                String strX64 = "";
                if (version.x64 == true)
                    strX64 = "x64";
                if (version.threadSafe == true)
                {
                    if (strX64.Length > 0)
                        strX64 += " ";
                    strX64 += "threadSafe";
                }
                if (strX64.Length > 0)
                    strX64 = " (" + strX64 + ")";
                Console.WriteLine("callas pdfEngine SDK {0}.{1}.{2}{3}", version.pdfEngineVersion, version.apiVersion, version.buildNumber, strX64);
                
                // Every mode needs at least the keycode and one more argument. The special modes
                // index further into args without checking, so too few arguments there end in the
                // catch below.
                if (args.Length < 2)
                {
                    usage();
                    return;
                }
                
                for (int i = 0; i < args.Length; i++)
                    Console.WriteLine("args[{0}] = {1}", i, args[i]);
                
                // Library initialisation must succeed before any other pdfEngine call.
                // require_noErr throws, and the catch below then sets retVal to 100.
                CError.PTB_EError err = CLib.PTB_LibInit(args[0], null, null);
                require_noErr(err);
                retVal = samples(args);
            }
            catch(Exception e)
            {
                Console.WriteLine("Exception catched: " + e.Message);
                retVal = 100;
            }
            
            // Runs after both success and an exception, so the library is released before exit.
            // Environment.Exit passes 0 or 100 back from samples, or 100 after an exception.
            CLib.PTB_LibRelease();
            Environment.Exit(retVal);
        }

        public static void modifyDynParamCB(TDynParamID idParam, IntPtr userData)
        {
            TStringID idVarName = new TStringID();

            CPreflight.PTB_PRCGetDynParamData (idParam, 
                                               CPreflight.PTB_PRCEDataType.PTB_PRCKDataTypeName, 
                                               idVarName);
            // Overrides only the dynamic parameter named "test". Every other parameter keeps its
            // value.
            if (getString(idVarName) == "test") {
                CPreflight.PTB_PRCSetDynParamValueString(idParam, "100");
            }
        }
        // This function does not modify any dynamic parameters, it just uses them
        public static void listDynParamCB(TDynParamID idParam, IntPtr userData)
        {
            TStringID idVarName = new TStringID();
            TStringID idVarValue = new TStringID();

            // Name of the variable
            CPreflight.PTB_PRCGetDynParamData (idParam, 
                                               CPreflight.PTB_PRCEDataType.PTB_PRCKDataTypeName, 
                                               idVarName);

            // Current value of the variable
            CPreflight.PTB_PRCGetDynParamData (idParam, 
                                               CPreflight.PTB_PRCEDataType.PTB_PRCKDataTypeValueString, 
                                               idVarValue);

            Console.WriteLine("Variable: " + getString(idVarName) + " = " + getString(idVarValue));
        }

        public static bool listLangCB(TStringID idLang, IntPtr userData)
        {
        	// Language in XMP packet of a PDF document
        	Console.WriteLine("Lang: " + getString(idLang));
        	
          	// Returning true asks for the next language.
          	return true;
        }

        public static void fixupCB(String fixupName,
							    CPreflight.PTB_EFixupState state,
							    TStringID idReason,
							    IntPtr userData)
        {
        	// Only output if fixup was executable or not required by the profile.
        	if (state != CPreflight.PTB_EFixupState.PTB_FIXUP_NORESPONSE)
        	{
				Console.WriteLine("Fixup \"" + fixupName + "\"");
				String strState = "  Status: ";
				switch(state)
				{
				case CPreflight.PTB_EFixupState.PTB_FIXUP_SUCCESS:
					strState += "Success";
					break;
				case CPreflight.PTB_EFixupState.PTB_FIXUP_FAILED:
					strState += "Failure";
					break;
				case CPreflight.PTB_EFixupState.PTB_FIXUP_NORESPONSE:
					strState += "Not Required";
					break;
				}
				Console.WriteLine(strState);
				String strReason = getString(idReason);
				// The string contains at least two characters 
				if (!string.IsNullOrEmpty(strReason) &&
					(strReason.Length > 1))
				{
					Console.WriteLine("  Reason: " + strReason);
				}
        	}
        }


        public static CPreflight.PTB_EHitCBResult hitCB(TResultID idResult,
                                                        string ruleName,
                                                        THitID idHit,
                                                        CPreflight.PTB_PRCERuleCheckSeverity ruleSev,
                                                        uint pageNum,
                                                        IntPtr userData)
        {
            // Stays empty when the severity is not one of the three known values.
            String sev = "";
            switch(ruleSev)
            {
                case CPreflight.PTB_PRCERuleCheckSeverity.PTB_eHITINFO:
                    sev = "Info";
                    break;
                case CPreflight.PTB_PRCERuleCheckSeverity.PTB_eHITWARNING:
                    sev = "Warning";
                    break;
                case CPreflight.PTB_PRCERuleCheckSeverity.PTB_eHITERROR:
                    sev = "Error";
                    break;
            }
            Console.WriteLine("Hit with severity '{0}': {1}", sev, ruleName);

            // Always continues, so every hit is reported and the check never stops early.
            return CPreflight.PTB_EHitCBResult.PTB_HITCB_CONTINUE;
        }

        public static string saveCB(TResultID idResult,
                                    CPreflight.PTB_ESaveAsReason reason,
                                    CPreflight.PTB_ESaveAsReasonPDFX reasonPDFX,
                                    CPreflight.PTB_EPDFXVersion versionPDFX,
                                    CPreflight.PTB_ESaveAsReasonPDFA reasonPDFA,
                                    CPreflight.PTB_EPDFAVersion versionPDFA,
                                    TStringID idCurrentPath,
                                    IntPtr userData)
        {
            // A path supplied by the caller takes precedence over the library's proposed path. If
            // neither one exists, an empty string is returned.
            if (userData != IntPtr.Zero)
            {
                // userData is the GCHandle allocated in doProcessFile, which wraps the -o path.
                // The Target cast assumes whoever passed the pointer put a string in it.
                GCHandle handle = (GCHandle)userData;
                Console.WriteLine("Saving PDF file: " + handle.Target);
                return (String)handle.Target;
            }
            else if (CStrings.PTB_IsValidStringID(idCurrentPath))
            {
                String str = getString(idCurrentPath);
                Console.WriteLine("Saving PDF file: " + str);
                return str;
            }
            return "";
        }


        public static String iccSaveCB(TStringID currentPath,
									   IntPtr userData)
		{
			if (CStrings.PTB_IsValidStringID(currentPath))
			{
				TSizeType stringLength = new TSizeType();
				// Unlike getString, a failed length or read here throws instead of returning an
				// empty string.
				require_noErr(CStrings.PTB_StringLength(currentPath,stringLength));
				
				StringBuilder filepath = new StringBuilder(Convert.ToInt32(stringLength.size));
				
				// The string ID is released by this call, so currentPath must not be read again
				// afterwards.
				require_noErr(CStrings.PTB_StringGetAndRelease(currentPath, filepath, stringLength));
				Console.WriteLine("Extracting ICC Profile: " + filepath);
				return filepath.ToString();
			}
			return "";
		}

		
		public static void splitLayersCB (TStringID idFile,
                                   TStringID idName,
                                   CLayers.PTB_ELayerType type,
                                   Int32 page,
                                   IntPtr userData)
        {
            switch (type) {
                case CLayers.PTB_ELayerType.PTB_OCG:
                    Console.WriteLine("OCG '{0}', file: {1}", getString(idName), getString(idFile));
                    break;
                case CLayers.PTB_ELayerType.PTB_OCCD:
                    Console.WriteLine("OCCD '{0}', file: {1}", getString(idName), getString(idFile));
                    break;
                }
        }
        public static void splitPDFCB (TStringID idFile,
                                       Int32 page,
                                       IntPtr userData)
        {
          	Console.WriteLine("Created: " + getString(idFile));
        }
        public static void createEPSCB (TStringID idFile,
                                       	Int32 page,
                                        IntPtr userData)
        {
          	Console.WriteLine("Created: " + getString(idFile));
        }
        public static void saveAsImageCB (TStringID idFile,
                                       	  Int32 page,
                                          IntPtr userData)
        {
          	Console.WriteLine("Created: " + getString(idFile));
        }
        public static void visualizerCB (TStringID idFile,
                                         IntPtr userData)
        {
          	Console.WriteLine("Created: " + getString(idFile));
        }
		public static bool progressCB(UInt32 max,
           								UInt32 current,
           								CProgress.PTB_EPreflightPart part,
           								TStringID idStr,
           								IntPtr userData)
		{
			// Integer percentage in 0..100, truncated: current 37 of max 200 gives 3700/200 = 18.
			// A max of 0 throws DivideByZeroException, and current * 100 is computed in UInt32, so
			// it wraps once current exceeds about 42.9 million.
			UInt32 val = (current * 100)/max;

			// The progress indicator may take some time on bigger PDF files, 
			// so we present some user feedback in 1% steps.
			if (lastval < val) {
				Console.WriteLine("{0}%", val);
				lastval = val;
			}
			return true;
		}

		public static bool progressCB(UInt32 max,
           								UInt32 current,
           								IntPtr userData)
		{
			// Same arithmetic as the preflight overload: current 5 of max 8 gives 500/8 = 62. A
			// max of 0 throws, and the product wraps in UInt32 for very large current values.
			UInt32 val = (current * 100)/max;

			// The progress indicator may take some time on bigger PDF files, 
			// so we present some user feedback in 1% steps.
			if (lastval < val) {
				Console.WriteLine("{0}%", val);
				lastval = val;
			}
			return true;
		}

		public static void exportZUGFeRDCB(TStringID idFile,
										 IntPtr userData)
        {
          	Console.WriteLine("Created: " + getString(idFile));
        }

        public static void emailAttachmentCB (TStringID idAttachment,
													 CExport.PTB_EEmailOnError onerror,
													 IntPtr userData)
		{
        	String strOnError = "";
        	switch(onerror)
        	{
        	case CExport.PTB_EEmailOnError.PTB_EMAIL_ATT_ONERROR_FALLBACK:
        		strOnError = "Used fallback";
        		break;
        	case CExport.PTB_EEmailOnError.PTB_EMAIL_ATT_ONERROR_SKIP:
        		strOnError = "Skipped";
        		break;
        	case CExport.PTB_EEmailOnError.PTB_EMAIL_ATT_ONERROR_ABORT:
        		strOnError = "Abort";
        		break;
        	}

			Console.WriteLine("Attachment could not converted to PDF: {0}: {1}", getString(idAttachment), strOnError); 
			// With ABORT the library produces no output file at all. Fallback and skip still
			// produce a PDF.
			if (onerror == CExport.PTB_EEmailOnError.PTB_EMAIL_ATT_ONERROR_ABORT) {
				Console.WriteLine("The whole conversion is canceled and no result was created."); 
			}
		}
        
		private static void usage()
        {
            Console.WriteLine("USAGE:");
            Console.WriteLine("  pdfaPilotDotNetSample <keycode> <pdffile> [ -l<level:1a,1b,2a,2b,2u,3a,3b or 3u> -o<savasfile> [ -x<xmlfile> -h<htmlfile> -m<mhtfile> [ -f<fontfolder> -c<fontcachefolder> -s<substitutefile> -i<outputintentfile> ] ] ]");
            Console.WriteLine("  pdfaPilotDotNetSample <keycode> --createzugferd <pdf> <xml> <dest>");
            Console.WriteLine("  pdfaPilotDotNetSample <keycode> --exportzugferd <pdf> <parts> <dest folder>");
        	Console.WriteLine("     parts:");
            Console.WriteLine("        {0}: Images from the PDF pages", Convert.ToUInt32(CDocuments.PTB_EExportZUGFeRDParts.PTB_EXPORTZUGFERD_IMAGES));
            Console.WriteLine("        {0}: XML invoice", Convert.ToUInt32(CDocuments.PTB_EExportZUGFeRDParts.PTB_EXPORTZUGFERD_XML));
            Console.WriteLine("        {0}: HTML view of the XML", Convert.ToUInt32(CDocuments.PTB_EExportZUGFeRDParts.PTB_EXPORTZUGFERD_XMLHTML));
            Console.WriteLine("        {0}: HTML synopsis of PDF images and XML", Convert.ToUInt32(CDocuments.PTB_EExportZUGFeRDParts.PTB_EXPORTZUGFERD_SYNOPSIS));
            Console.WriteLine("        {0}: ZUGFeRD validation report", Convert.ToUInt32(CDocuments.PTB_EExportZUGFeRDParts.PTB_EXPORTZUGFERD_VALIDATION));
            Console.WriteLine("        {0}: All", Convert.ToUInt32(CDocuments.PTB_EExportZUGFeRDParts.PTB_EXPORTZUGFERD_ALL));
            Console.WriteLine("  pdfaPilotDotNetSample <keycode> --emailtopdf <email> <dest>");
        }

        /// <summary>
        /// Throws on any library error, and the message includes the hexadecimal code and the
        /// library's text when that text is available.
        /// </summary>
        private static void require_noErr(CError.PTB_EError err)
        {
            if (err != CError.PTB_EError.PTB_OK) {
                String strError = "PTB_EError: 0x" + err.ToString("X");
                String strErrorText = getErrorString(err);
                if (!string.IsNullOrEmpty(strErrorText)) {
                    strError += " ( " + strErrorText + ")";
                }
                throw new Exception(strError);
            }           
        }
        
        /// <summary>
        /// The same formatting as require_noErr, but it only prints, so processing continues after
        /// a failure.
        /// </summary>
        private static void require_noErr_log(CError.PTB_EError err)
        {
            if (err != CError.PTB_EError.PTB_OK) {
                String strError = "PTB_EError: 0x" + err.ToString("X");
                String strErrorText = getErrorString(err);
                if (!string.IsNullOrEmpty(strErrorText)) {
                    strError += " (" + strErrorText + ")";
                }
                Console.WriteLine(strError);
            }
        }

        /// <summary>
        /// Returns String.Empty when the ID is invalid or either library call fails. Callers
        /// therefore cannot tell an empty string from a failure.
        /// </summary>
        private static String getString(TStringID idString)
        {
            if (CStrings.PTB_IsValidStringID(idString)) 
            {
                TSizeType stringLength = new TSizeType();
                if (CStrings.PTB_StringLength(idString, stringLength) != CError.PTB_EError.PTB_OK) {
                    return String.Empty;
                }

                // The buffer capacity comes from the length the library reports.
                // PTB_StringGetAndRelease consumes the ID, so it must be read only once.
                StringBuilder strText = new StringBuilder(Convert.ToInt32(stringLength.size));
                if (CStrings.PTB_StringGetAndRelease(idString, strText, stringLength) != CError.PTB_EError.PTB_OK) {
                    return String.Empty;
                }
                return strText.ToString();
            }
            return String.Empty;
        }

        private static String getErrorString (CError.PTB_EError err)
        {
            // The message comes back as a library string ID and is read and released through
            // getString.
            TStringID idString = new TStringID();
            CError.PTB_GetErrorMessage(err, idString);
            return getString(idString);
        }


        static int samples(string[] args)
        {
            CError.PTB_EError err = CError.PTB_EError.PTB_OK;
            // The special modes read args[2] through args[4] directly. A missing argument throws
            // IndexOutOfRangeException, which Main catches and reports.
            if (args[1] == "--createzugferd") {
                err = doCreateZUGFeRD (args[2], args[3], args[4]);
            }
            else if (args[1] == "--exportzugferd") {
                err = doExportZUGFeRD (args[2], args[3], args[4]);
            }
            else if (args[1] == "--emailtopdf") {
                err = doSaveEmailAsPDF (args[2], args[3]);
            }
            else {
                string level = null;
                string xmlfile = null;
                string htmlfile = null;
                string mhtfile = null;
                string saveasfile = null;
                string fontfolder = null;
                string fontcachefolder = null;
                string substitutefile = null;
                string outputintentfile = null;

                // Always true, because there is no command-line option that changes it.
                bool removexmpmetadata = true;
                // The scan starts at index 0, so the keycode and PDF path are also tested. They
                // only take effect if they begin with '-' and a known option letter.
                for (int i = 0; i < args.Length; i++) {
                    String str = args[i];
                    // Options have the form -<letter><value> with no space between. An argument
                    // shorter than two characters, or one that does not start with '-', is
                    // ignored.
                    if (str.Length >= 2 && str[0] == '-') 
                    {
                        switch(str[1])
                        {
                        case 'x':
                        case 'X':
                            xmlfile = str.Substring(2);
                            break;
                        case 'h':
                        case 'H':
                            htmlfile = str.Substring(2);
                            break;
                        case 'm':
                        case 'M':
                            mhtfile = str.Substring(2);
                            break;
                        case 'o':
                        case 'O':
                            saveasfile = str.Substring(2);
                            break;
                        case 'p':
                        case 'P':
                            // The profile parameter is ignored.
                            break;
                        case 'f':
                        case 'F':
                            fontfolder = str.Substring(2);
                            break;
                        case 'c':
                        case 'C':
                            fontcachefolder = str.Substring(2);
                            break;
                        case 's':
                        case 'S':
                            substitutefile = str.Substring(2);
                            break;
                        case 'i':
                        case 'I':
                            outputintentfile = str.Substring(2);
                            break;
                        case 'l':
                        case 'L':
                            level = str.Substring(2);
                            break;
                        }
                    }
                }
                // args[1] is used as the input PDF. Options that were not given stay null and are
                // passed through as null.
                err = doProcessFile (args[1], level, xmlfile, htmlfile, mhtfile, saveasfile, fontfolder, fontcachefolder, substitutefile, outputintentfile, removexmpmetadata);
            }

            // Any library error becomes exit code 100. Success returns 0.
            if (err != CError.PTB_EError.PTB_OK) {
                Console.WriteLine("ERROR (err = {0})", err);
                return 100;
            }

            Console.WriteLine("DONE");
            return 0;
        }

        static CError.PTB_EError doProcessFile (string file, string level, string xmlfile, string htmlfile, string mhtfile, string saveasfile, string fontfolder, string fontcachefolder, string substitutefile, string outputintentfile, bool removexmpmetadata)
        {
            // PDF/A-1b is the default when no -l is given. An unrecognised level string also falls
            // back to 1b silently.
            CPreflight.PTB_EPDFAVersion standard = CPreflight.PTB_EPDFAVersion.PTB_PDFA_VERSION_PDFA_1_B;
            if (!string.IsNullOrEmpty(level)) {
                if (level == "1a") {
                    standard = CPreflight.PTB_EPDFAVersion.PTB_PDFA_VERSION_PDFA_1_A;
                } else if (level == "1b") {
                    standard = CPreflight.PTB_EPDFAVersion.PTB_PDFA_VERSION_PDFA_1_B;
                } else if (level == "2a") {
                    standard = CPreflight.PTB_EPDFAVersion.PTB_PDFA_VERSION_PDFA_2_A;
                } else if (level == "2b") {
                    standard = CPreflight.PTB_EPDFAVersion.PTB_PDFA_VERSION_PDFA_2_B;
                } else if (level == "2u") {
                    standard = CPreflight.PTB_EPDFAVersion.PTB_PDFA_VERSION_PDFA_2_U;
                } else if (level == "3a") {
                    standard = CPreflight.PTB_EPDFAVersion.PTB_PDFA_VERSION_PDFA_3_A;
                } else if (level == "3b") {
                    standard = CPreflight.PTB_EPDFAVersion.PTB_PDFA_VERSION_PDFA_3_B;
                } else if (level == "3u") {
                    standard = CPreflight.PTB_EPDFAVersion.PTB_PDFA_VERSION_PDFA_3_U;
                }
            }

            // Output file info
            Console.WriteLine ("PDF/A...");
            Console.WriteLine ("PDF    : " + file);
            if (!string.IsNullOrEmpty(saveasfile)) {
                Console.WriteLine ("Result : " + saveasfile);
            }

            // Run preflight or conversion
            CError.PTB_EError err = CError.PTB_EError.PTB_OK;
            CPreflight.PTB_HitCB_Net preflightHitCB = new CPreflight.PTB_HitCB_Net(hitCB);
            CProgress.PTB_PreflightCB_Net preflightProgressCB = new CProgress.PTB_PreflightCB_Net(progressCB);
            TResultID idResult = new TResultID();
            // Without an -o path the file is only checked. With one, it is converted and saved
            // through saveCB.
            if (string.IsNullOrEmpty (saveasfile)) {
                err = CPreflight.PTB_CheckPDFA(file, 
                                               standard, 
                                               // Add the HitCB delegate so the HitCB result will call it.
                                               // Set the userData to IntPtr.Zero as no additional variable is required.
                                               preflightHitCB, IntPtr.Zero, 
                                               // Add the progress indicator callback
                                               // Set the userData to IntPtr.Zero as no additional variable is required.
                                               preflightProgressCB, IntPtr.Zero, 
                                               // Get a result ID for the reports
                                               null, idResult, IntPtr.Zero);
            } else {
				// Add the FixupCB delegate so the FixupCB result will call it.
				// Set the userData to IntPtr.Zero as no additional variable is required.
                CPreflight.PTB_FixupCB_Net fixupCallback = new CPreflight.PTB_FixupCB_Net(fixupCB);
                // Add the save callback for getting a save path
                CPreflight.PTB_SaveCB_Net saveCallback = new CPreflight.PTB_SaveCB_Net(saveCB);
                // The handle boxes the save path so it can travel through the native userData
                // pointer. saveCB casts it back, so it has to stay allocated until PTB_ConvertPDFA
                // returns.
                GCHandle saveAsFileHandle = GCHandle.Alloc(saveasfile);
                err = CPreflight.PTB_ConvertPDFA(
                      file,                   // Name of the input PDF file to be processed (mandatory)
                      standard,               // Target conformance level (mandatory)
                      fixupCallback, IntPtr.Zero,   // Fix-up callback (optional) - will be called only, if something should be fixed
                      preflightHitCB, IntPtr.Zero, // Hit callback (optional) - will be called only, if something was found due to a violation or if a rule cannot be checked
                                              // For conversion Hit information is less important, because a HIT that is fixed will not be part of the Result at all
                                              // But if others HITs remain after the conversion, their information will be part of the Preflight result.
                      preflightProgressCB, IntPtr.Zero, // Progress callback (optional) function to monitor progress of the conversion
                      saveCallback,           // If a save path should be determined, this is the callback (optional) function. It will be called after the conversion took place.
                      (IntPtr)saveAsFileHandle,      // In this context the GCHandle is used to transfer a string type to the callback. The result will be the new Path under which the result of the conversion will be saved. (optional)
                      fontfolder,             // Font source for missing font embedding, if fonts are not located on the default location (optional)
                      fontcachefolder,        // Location of the font index structure used for faster access to font data (optional)
                      substitutefile,         // Path to fonts which should be substituted instead of embedding them.
                      outputintentfile,       // Path to the ICC profile for the output intent; if empty, the default output intent is being used.
                      removexmpmetadata,      // Remove XMP metadata
                      true,
                      null,                   // XMP Field - Defined by the user
                      null,                   // XMP Field - Creator
                      null,                   // XMP Field - Producer
                      null,                   // XMP Field - Title
                      null,                   // XMP Field - Author
                      true,
                      0,                      // Conversion start page
                      CPreflight.PTB_MAX_END_PAGE, // Conversion end page
                      null,                   // Additional settings in XML.
                      idResult,               // Library result
                      IntPtr.Zero);    // No asynchronous request.
                // Freed only after the conversion call has returned, because saveCB reads the
                // handle during that call. Freeing it earlier would leave userData pointing at a
                // released handle.
                saveAsFileHandle.Free();
            }
          // A failing check or conversion is only logged here, not thrown. The reports below are
          // then skipped, but the result is still released and the error is returned to samples.
          require_noErr_log(err);
          // Create report if required
          if (err == CError.PTB_EError.PTB_OK) 
          {
            if (!string.IsNullOrEmpty (xmlfile)) 
            {
              // All three reports come from the same idResult. Each failure is logged only, so a
              // failed XML report does not prevent the HTML or MHT report.
              err = CPreflight.PTB_Report(idResult, xmlfile, 
                        // Create XML...
                        CPreflight.PTB_EReportType.PTB_REPORT_XML |
                        // ...of Preflight result
                        CPreflight.PTB_EReportType.PTB_REPORT_RESULT,
                        // Unix line endings
                        CPreflight.PTB_ETextLineEndings.PTB_IS_UNIX, 
                        // UTF-8 encoded
                        CPreflight.PTB_ETextEncoding.PTB_IS_UTF8,
                        // We want Result info
                        Convert.ToUInt32(CPreflight.PTB_EResultParts.PTB_REPORT_RESULTS),
                        // Just get the summary
                        CPreflight.PTB_EResultDetails.PTB_REPORT_SUMMARY,
                        null, 
						// Feedback only if there is a significant change
						preflightProgressCB,	
						// Nothing else
			            IntPtr.Zero,
			            // Create report form start page
			            0, 
			            // Create report until end page (including end page)
			            CPreflight.PTB_MAX_END_PAGE, 
                        // No asynchronous request.
                        IntPtr.Zero);
            
              require_noErr_log(err);
            }

                  // Create HTML report if required
            if (!string.IsNullOrEmpty (htmlfile)) 
            {
              err = CPreflight.PTB_Report(idResult, htmlfile, // Create HTML...
                      CPreflight.PTB_EReportType.PTB_REPORTFORMAT_HTML |
                      // ...of Preflight result
                      CPreflight.PTB_EReportType.PTB_REPORT_RESULT,
                      CPreflight.PTB_ETextLineEndings.PTB_IS_UNIX, // Unix line endings
                      CPreflight.PTB_ETextEncoding.PTB_IS_UTF8, // UTF-8 encoded
                      Convert.ToUInt32(CPreflight.PTB_EResultParts.PTB_REPORT_PROFILEPAGES),
                      CPreflight.PTB_EResultDetails.PTB_REPORT_SUMMARY, // Just get the summary
                      null,
											// Feedback only if there is a significant change
											preflightProgressCB,	
											// Nothing else
				              IntPtr.Zero,
				              // Create report form start page
				              0, 
				              // Create report until end page (including end page)
				              CPreflight.PTB_MAX_END_PAGE, 
                      // No asynchronous request.
                      IntPtr.Zero);
              require_noErr_log(err);
            }

            if (!string.IsNullOrEmpty (mhtfile)) 
            {
              // The same as the HTML report, plus the page images. It is still written with the
              // HTML report format flag.
              err = CPreflight.PTB_Report(idResult, mhtfile, 
                      CPreflight.PTB_EReportType.PTB_REPORTFORMAT_HTML |
                      CPreflight.PTB_EReportType.PTB_REPORT_RESULT,
                      CPreflight.PTB_ETextLineEndings.PTB_IS_UNIX, // Unix line endings
                      CPreflight.PTB_ETextEncoding.PTB_IS_UTF8, // UTF-8 encoded
                      Convert.ToUInt32(CPreflight.PTB_EResultParts.PTB_REPORT_PROFILEPAGES) | Convert.ToUInt32(CPreflight.PTB_EResultParts.PTB_REPORT_PROFILEPAGEIMAGES),
                      CPreflight.PTB_EResultDetails.PTB_REPORT_SUMMARY, // Just get the summary
                      null,
											// Feedback only if there is a significant change
											preflightProgressCB,	
											// Nothing else
				              IntPtr.Zero,
				              // Create report form start page
				              0, 
				              // Create report until end page (including end page)
				              CPreflight.PTB_MAX_END_PAGE, 
                      // No asynchronous request.
                      IntPtr.Zero);
              require_noErr_log(err);
            }
          }
          // Runs whether or not the conversion succeeded, so the result handle is released on
          // every path out of this method.
          CPreflight.PTB_PreflightRelease(idResult, IntPtr.Zero);
          return err;
        }

        static CError.PTB_EError doCreateZUGFeRD (string pdf, string xml, string result)
        {
            Console.WriteLine("Create ZUGFeRD...");
            Console.WriteLine("PDF   : " + pdf);
            Console.WriteLine("XML   : " + xml);
            Console.WriteLine("Result: " + result);
            CProgress.PTB_CommonCB_Net progressCallback = new CProgress.PTB_CommonCB_Net(progressCB);
            return CDocuments.PTB_CreateZUGFeRD (
                pdf, 			// TDocumentRef documentRef
                xml,			// PTB_CWC_LPSTR zugferdDataFilePath
                result,			// PTB_CWC_LPSTR savePath
                progressCallback, 	// feedback only if there is a significant change
                IntPtr.Zero 	// additional param
            );
        }
        
        static CError.PTB_EError doExportZUGFeRD (string pdf, string parts, string folder)
        {
            Console.WriteLine("Export ZUGFeRD...");
            Console.WriteLine("PDF   : " + pdf);
            Console.WriteLine("Result: " + folder);
            CProgress.PTB_CommonCB_Net progressCallback = new CProgress.PTB_CommonCB_Net(progressCB);
            CDocuments.PTB_ExportZUGFeRDCB_Net exportCB = new CDocuments.PTB_ExportZUGFeRDCB_Net(exportZUGFeRDCB);
            return CDocuments.PTB_ExportZUGFeRD (pdf, 		// TDocumentRef documentRef
                Convert.ToUInt32(parts),// UInt32 parts
                folder,					// PTB_CWC_LPSTR saveFolder
                exportCB,				// exportZUGFeRDCB
                IntPtr.Zero,			// additional param
                 progressCallback, 			// feedback only if there is a significant change
                IntPtr.Zero 			// additional param
            );
        }
        
        static CError.PTB_EError doSaveEmailAsPDF (string pdf, string result)
        {
            Console.WriteLine("Save e-mail to PDF...");
            Console.WriteLine("PDF   : " + pdf);
            Console.WriteLine("Result: " + result);
            CProgress.PTB_CommonCB_Net progressCallback = new CProgress.PTB_CommonCB_Net(progressCB);
            CExport.PTB_EmailAttachmentCB_Net onEmailAttachmentCB = new CExport.PTB_EmailAttachmentCB_Net(emailAttachmentCB);
            return CExport.PTB_SaveEmailAsPDF (
                pdf,							// TDocumentRef documentRef
                "", 							// PTB_CWC_LPSTR savePath
				CExport.PTB_EEmailLevel.PTB_EMAIL1_A, // PTB_EEmailLevel level
				Convert.ToUInt32(CExport.PTB_EEmailAttachments.PTB_EMAIL_ATT_NONE), // UInt32 embedAttachments
				Convert.ToUInt32(CExport.PTB_EEmailFlags.PTB_EMAIL_NO_FLAGS), // UInt32 scriptsAndAutorun
				CExport.PTB_EEmailOnError.PTB_EMAIL_ATT_ONERROR_FALLBACK,	 										
				"",							// PTB_CWC_LPSTR fontFolder
                "",							// PTB_CWC_LPSTR fontCacheFolder
                result,
                onEmailAttachmentCB,		// emailAttachmentCB
                IntPtr.Zero,				// additional param
                progressCallback, 				// feedback only if there is a significant change
                IntPtr.Zero 				// additional param
            );
        }
	}
}
