/*
 * Runs one preparation step for a job item and turns recoverable storage failures into retries or
 * user decisions. A missing EFS key always asks the user at once. Sharing conflicts are retried
 * silently twice before asking. Declining ends in a StorageInspectionException carrying a skip
 * code.
 */
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

internal static class StorageExecutionRetry
{
    internal const string SharingSkipped="sharing-skipped";
    internal const string KeySkipped="efs-key-skipped";

    internal static T Run<T>(Job job,string path,Func<T> prepare)
    {
        // The counter is reset on any user-chosen Retry, so each retry gets two fresh silent
        // attempts.
        int sharingRetries=0;
        while(true)
        {
            job.Checkpoint();
            try{return prepare();}
            catch(StorageKeyWaitException e)
            {
                var decision=job.Ask(new ConfirmRequest("EFS key not available",e.Problem.Message,path,"storage-key-wait",
                    new[]{DecisionAction.Retry,DecisionAction.Proceed,DecisionAction.Skip,DecisionAction.CancelJob})
                {InitialAction=DecisionAction.Retry,ProceedLabel="Decrypt anyway"});
                job.Checkpoint();
                if(decision.Action==DecisionAction.Retry){sharingRetries=0;continue;}
                // Proceed calls the exception's Proceed and then reruns prepare.
                if(decision.Action==DecisionAction.Proceed){e.Proceed();continue;}
                throw new StorageInspectionException(new StorageProblem(StorageReasonKind.PermissionOrPolicy,KeySkipped,
                    "This item was skipped because its EFS key was not available. No EFS call was attempted.",false),null);
            }
            catch(IOException e) when(IsSharing(e))
            {
                // Waits 40 ms on the job token's handle, which returns early on cancellation; the
                // Checkpoint at the top of the loop then runs.
                if(sharingRetries++<2){job.Token.WaitHandle.WaitOne(40);continue;}
                var decision=job.Ask(new ErrorRequest("Storage change is blocked","Another open owner is blocking this storage change. Retry, skip this item, or stop the job. Completed changes are kept.",path,true,"storage-"+job.Request.StorageTransform!.Action+"-sharing"));
                job.Checkpoint();
                if(decision.Action==DecisionAction.Retry){sharingRetries=0;continue;}
                throw new StorageInspectionException(new StorageProblem(StorageReasonKind.TransientFailure,SharingSkipped,
                    "This item was skipped after a sharing conflict.",false),null);
            }
        }
    }

    /// <summary>
    /// Low 16 bits of 32 and 33 are the Windows sharing-violation and lock-violation codes.
    /// </summary>
    internal static bool IsSharing(IOException error)=>(error.HResult&0xffff) is 32 or 33
        || (error is StorageInspectionException se && se.Problem?.Code=="sharing-violation");
}
