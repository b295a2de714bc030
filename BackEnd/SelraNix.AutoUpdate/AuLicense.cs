/*
 * Decides whether a product license key allows automatic updates. The plugin's DoWork turns the
 * result of CheckLicense into a final valid or not-valid state in the shared parameter hashtable.
 * CheckLicense first sets every MSECPROPERTY_ output to a failing default. It then initialises a
 * Decoder for the product id, decodes the key, asks Regcount whether the key is valid and checks
 * the engine flags. From there it branches: evaluation licenses are judged by their remaining
 * days, and other licenses by the AVG special offer, the one-year free update period or the update
 * contract. Along the way it records days-left and about-to-expire entries for the caller.
 */
using System;
using LANDETRO.Common.AutoUpdate;
using SelraNix.ML.RCRemoting;
using System.Runtime.InteropServices;
using System.Text;
using System.Diagnostics;

namespace SelraNix.AutoUpdate
{
	public class AuLicense : LANDETRO.Common.AutoUpdate.Base.IAUPlugin
	{
    private enum LICTYPE // different kind of licence
    {
      AvContract,  // with AV the license is running for at least a year
      OneYearFree // with MailCheck/Kas/MSec it is one year from the purchase + maintenance period
    };

    private const string CATEGORY = "AutoUpdate"; // for informative messages
    private const int ONEYEARFREEAVUPDATES = 2; // OM license    
    private const int AVUPDATECONTRACT = 4; // AV license
    
    [DllImport("kernel32", EntryPoint="GetPrivateProfileString", CharSet=CharSet.Auto, SetLastError=true)]
      public static extern int GetPrivateProfileString(string appName,string keyName,string Default, StringBuilder ReturnedString, int Size, string FileName);

    public AuLicense()
    {
      Trace.WriteLine("AuLicense::AuLicense()",CATEGORY);
    }
    public bool Init()
    {
      Trace.WriteLine("AuLicense::Init()",CATEGORY);
      return true;
    }
    public void DoWork(System.Collections.Hashtable parm,LANDETRO.Common.AutoUpdate.Base.IAUCoreContext aucore)
    {
      Trace.WriteLine("AuLicense::DoWork()",CATEGORY);

      // The final state always follows CheckLicense, so any exception inside it also ends here as
      // LFS_NOT_VALID.
      if (CheckLicense(parm)) // check if the license is valid
      {
        parm["LICENSEFINALSTATE"]=LANDETRO.Common.AutoUpdate.Base.LICENSEFINALSTATE.LFS_VALID;	// yes it is valid
      }
      else		// license is not valid
      {
        parm["LICENSEFINALSTATE"]=LANDETRO.Common.AutoUpdate.Base.LICENSEFINALSTATE.LFS_NOT_VALID;		
      }
    }
    public void Uninit()
    {
    }
    private bool CheckAVGSpecialOffer(System.Collections.Hashtable parm,Decoder decoder)
    {
      // The end of updates is the purchase date, plus the month count the decoder returns for
      // GetNum(9), plus one more year. Until then the offer is valid.
      DateTime purchasedate=new DateTime(decoder.GetPurchaseYear(),decoder.GetPurchasemonth(),decoder.GetPurchaseday());
      int nr_of_months=decoder.GetNum(9);
      DateTime endoffreeperiod=purchasedate.AddMonths(nr_of_months);
      DateTime EndOfFreeUpdatesAvgSO=endoffreeperiod.AddYears(1);
      if (DateTime.Compare(DateTime.Now, EndOfFreeUpdatesAvgSO)<=0)
      {				
        // In the last 15 days a warning is raised with the days left truncated, so 10.7 remaining
        // days are stored as 10.
        System.DateTime EndOfFreeUpdatesAvgSO_warning=EndOfFreeUpdatesAvgSO.AddDays(-15);
        if (DateTime.Compare(DateTime.Now, EndOfFreeUpdatesAvgSO_warning)>=0)
        {
          parm["MSECPROPERTY_ABOUTTOEXPIRE"]=true;
          System.TimeSpan daysleft=EndOfFreeUpdatesAvgSO-DateTime.Now;
          parm["MSECPROPERTY_UPDATEDAYSLEFT"]=(int) daysleft.TotalDays;
        }
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// Only a LastCountedTime of 30 or less passes, so exactly 30 is still accepted. Any exception,
    /// for example a null key, counts as a failure.
    /// </summary>
    private bool Check30days(System.Collections.Hashtable parm)
    {
      try
      {
        string key=(string)parm["LICENSEKEY"];
        using (Regcount regcheck=new Regcount(key))
        {
          int lastcountedtime=regcheck.LastCountedTime;

          if(lastcountedtime>30)
          {
            return false;
          }

          return true;
        }
      }
      catch (Exception e)
      {
        Trace.WriteLine("error: Number of days exception: "+e.Message,CATEGORY);
        return false;
      }
    }

    internal bool CheckLicense(System.Collections.Hashtable parm)
    {	
      Trace.WriteLine("CheckLicense()",CATEGORY);

      // These pessimistic defaults mean that every early return leaves the outputs in a failed
      // state. Only the branches that succeed clear or raise them.
      parm["MSECPROPERTY_LICENSEVALIDKEY"]=false;
      parm["MSECPROPERTY_LICENSEENGINEENABLED"]=false;
      parm["MSECPROPERTY_LICENSEEVALUATION"]=true;			//not full license
      parm["MSECPROPERTY_LICENSEEVALUATIONEXPIRED"]=true;
      parm["MSECPROPERTY_LICENSEONEYEARFREEUPDATE"]=false; 
      parm["MSECPROPERTY_LICENSEAVUPDATECONTRACT"]=false;	//Anti-virus extended updates
      parm["MSECPROPERTY_ABOUTTOEXPIRE"]=false;
      parm["MSECPROPERTY_LICENSEAVEXPIRED"]=false;
      parm["MSECPROPERTY_AVGSPECIALOFFER"]=false;

      Decoder myDecoder=new Decoder();


      try
      {
        string key=(string)parm["LICENSEKEY"];
        // The using block disposes the Regcount on every return path. A missing or non-int product
        // id makes the cast below throw, and the catch turns that into false.
        using (Regcount regcheck=new Regcount(key))
        {

        if(!myDecoder.Init((int)parm["MSECPROPERTY_PRODUCTID"]))
        {
          Trace.WriteLine("Failed to initilize decoder for product: "+ (int)parm["MSECPROPERTY_PRODUCTID"],CATEGORY);
          return false;
        }


        if(!myDecoder.Decode((string)parm["LICENSEKEY"]))
        {
          Trace.WriteLine("Failed to decode license key for product: " + (int)parm["MSECPROPERTY_PRODUCTID"],CATEGORY);
          return false;	
        }

        if(regcheck.IsLicKeyValid)
        {
          parm["MSECPROPERTY_LICENSEVALIDKEY"]=true;
        }
        else
        {
          Trace.WriteLine("Invalid license key",CATEGORY);
          return false;
        }
		
        // The component ids EED and SED skip the engine check and are marked as engine-enabled
        // without it.
        if (
            ((string) parm["MSECPROPERTY_COMPONENTID"])!= "EED" &&
            ((string) parm["MSECPROPERTY_COMPONENTID"])!= "SED" &&
          !CheckEngine(parm,myDecoder))
        {
          Trace.WriteLine("N ENG:"+(int)parm["MSECPROPERTY_ENGINEFLAG"],CATEGORY);
          return false;
        }
        else
        {
          Trace.WriteLine("ENG",CATEGORY);
          parm["MSECPROPERTY_LICENSEENGINEENABLED"]	=true;
        }

        int num_of_days=0;
        // A true result marks an evaluation license. Zero days left means it has expired, and 1 to
        // 5 days raise the about-to-expire warning.
        if(regcheck.EvalExpiredNotification(ref num_of_days))
        {	
          parm["MSECPROPERTY_LICENSEEVALUATION"]=true;
          if (num_of_days==0)
          {
            parm["MSECPROPERTY_LICENSEEVALUATIONEXPIRED"]=true;
			
            return false;
          }
          else
          {
            if (num_of_days<=5)
            {
              parm["MSECPROPERTY_UPDATEDAYSLEFT"]=num_of_days;
              parm["MSECPROPERTY_ABOUTTOEXPIRE"]=true;
            }
            parm["MSECPROPERTY_LICENSEEVALUATIONEXPIRED"]=false;
            // An engine flag of 32 or 64 must also pass Check30days, even while evaluation days
            // remain.
            if (((int)parm["MSECPROPERTY_ENGINEFLAG"]==32)||((int)parm["MSECPROPERTY_ENGINEFLAG"]==64))
            {
              if(!Check30days(parm))
              {
                Trace.WriteLine("MC/KAS[30]",CATEGORY);
                parm["MSECPROPERTY_LICENSEEVALUATIONEXPIRED"]=true;
                return false;
              }
            }			
          }
          return true;
        }
        else
        {	
          parm["MSECPROPERTY_LICENSEEVALUATION"]=false;
          parm["MSECPROPERTY_LICENSEAVEXPIRED"]=false;
          // The special offer entry was reset to false above. It can be true here only because
          // CheckEngine set it for AVG, when flag 4096 is present without flag 128.
          if(((string)parm["MSECPROPERTY_COMPONENTID"])== "AVG" && (bool)parm["MSECPROPERTY_AVGSPECIALOFFER"])
          {
            if(CheckAVGSpecialOffer(parm,myDecoder))
            {
              Trace.WriteLine("AVGSONX",CATEGORY);
              parm["MSECPROPERTY_LICENSEAVEXPIRED"]=false;
              return true;
            }
            else
            {
              Trace.WriteLine("AVGSOX",CATEGORY);
              parm["MSECPROPERTY_LICENSEAVEXPIRED"]=true;
            }
			
            return false;
          }

          // Elapsed days are counted from the decoded purchase date. At 365 days or more the
          // license has expired.
          if(myDecoder.IsFlagSet(ONEYEARFREEAVUPDATES))
          {	
            Trace.WriteLine("OYFU",CATEGORY);
            parm["MSECPROPERTY_LICENSEONEYEARFREEUPDATE"]=true;

            System.DateTime today=DateTime.Now;
            DateTime purchasedate=new DateTime(myDecoder.GetPurchaseYear(),myDecoder.GetPurchasemonth(),myDecoder.GetPurchaseday());
            System.TimeSpan daysleft=today.Subtract(purchasedate);

            if (daysleft.TotalDays>=365)
            {
              Trace.WriteLine("X",CATEGORY);
              parm["MSECPROPERTY_LICENSEAVEXPIRED"]=true;
              return false;
            }
            else if (((int)(daysleft.TotalDays))>=350)
            {
              // The warning starts at 350 whole days. For example, 355.4 elapsed days give 366 -
              // 355.4 = 10.6, which is stored as 10.
              parm["MSECPROPERTY_UPDATEDAYSLEFT"]=(int)(366-daysleft.TotalDays);
              parm["MSECPROPERTY_ABOUTTOEXPIRE"]=true;
              Trace.WriteLine("OYFDL: "+(int)parm["MSECPROPERTY_UPDATEDAYSLEFT"],CATEGORY);
            }
			
            Trace.WriteLine("NX",CATEGORY);
            parm["MSECPROPERTY_LICENSEAVEXPIRED"]=false;
            return true;
          }

          if(myDecoder.IsFlagSet(AVUPDATECONTRACT))
          {
            Trace.WriteLine("AVUC",CATEGORY);
            parm["MSECPROPERTY_LICENSEAVUPDATECONTRACT"]=true;

            System.DateTime purchasedate=new DateTime(myDecoder.GetPurchaseYear(),myDecoder.GetPurchasemonth(),myDecoder.GetPurchaseday());
            Trace.WriteLine("Purchase date: "+purchasedate.ToString(),CATEGORY);
					
            // The decoder alone decides whether maintenance has expired. The dates below only
            // drive the warning.
            if ( myDecoder.IsMaintenanceExpired()) 
            {
              Trace.WriteLine("X", CATEGORY);
              parm["MSECPROPERTY_LICENSEAVEXPIRED"]=true;
              return false;
            }

            //license is still valid:

            Trace.WriteLine("NX", CATEGORY);
            System.DateTime endoffreeperiod=purchasedate;
            // The end of the free period is the purchase date plus the maintenance months plus 2
            // days. The warning starts 16 days before that end.
            endoffreeperiod=endoffreeperiod.AddMonths(myDecoder.GetMaintenanceMonths());
            endoffreeperiod=endoffreeperiod.AddDays(2);		//2 days for AutoUpdateSDK problem
            System.DateTime warningperiod=endoffreeperiod.AddDays(-16);
            if (System.DateTime.Now.CompareTo(warningperiod)>0)
            {
              System.TimeSpan daysleft=endoffreeperiod.Subtract(DateTime.Now);
			
              // The days left are truncated, so 3.9 remaining days are reported as 3.
              parm["MSECPROPERTY_UPDATEDAYSLEFT"]=(int)(daysleft.TotalDays);
              Trace.WriteLine("AVDL: "+(int)parm["MSECPROPERTY_UPDATEDAYSLEFT"],CATEGORY);
              parm["MSECPROPERTY_ABOUTTOEXPIRE"]=true;
            }
			
            parm["MSECPROPERTY_LICENSEAVEXPIRED"]=false;

            return true;
          }

          Trace.WriteLine("NFUAVC",CATEGORY);
          // Neither the one-year flag nor the update contract flag is set, so a non-evaluation
          // license fails here.
          return false;
        }
        }
      }
      catch (Exception e)
      {
        // Failures such as an impossible decoded purchase date in the DateTime constructor land
        // here. Any outputs already set when the exception occurred keep their values.
        Trace.WriteLine("error: Checlic exception: "+e.ToString(),CATEGORY);
        return false;
      }
    }

    /// <summary>
    /// For AVG, either flag 4096 or flag 128 is enough. For every other component, the flag named
    /// by MSECPROPERTY_ENGINEFLAG must be set.
    /// </summary>
    private bool CheckEngine(System.Collections.Hashtable parm,Decoder decoder)
    {
      if(((string)parm["MSECPROPERTY_COMPONENTID"])== "AVG")
      {
        if(!decoder.IsFlagSet(4096) && !decoder.IsFlagSet(128))
        {
          return false;
        }
        // After the check above, a missing flag 128 implies that flag 4096 is set, so this marks
        // the license as the AVG special offer.
        if(!decoder.IsFlagSet(128)) //at least m/sec (AVG)
          parm["MSECPROPERTY_AVGSPECIALOFFER"] = decoder.IsFlagSet(4096);
       
        return true;
      }
      
      return decoder.IsFlagSet((int)parm["MSECPROPERTY_ENGINEFLAG"]);
    }

  }

}
