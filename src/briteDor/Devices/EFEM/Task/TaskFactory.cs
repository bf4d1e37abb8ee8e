// TaskFactory: 上位机命令 类型/命令字 → 处理它的 TaskT<任务类>
using System;
using System.Collections.Generic;

namespace briteDor.Devices.EFEM.Task
{
    /// <summary>
    /// 每个 (类型, 命令字) 对应一个任务类; 表中没有的 (READY, USDEFINE, 类型不符的组合) 即为不支持
    /// </summary>
    public class TaskFactory
    {
        /// <summary>
        /// Keyed by the (type, command) pair, so one command word can map to different tasks per
        /// type; each value is a creator, not an instance.
        /// </summary>
        private readonly Dictionary<(EfemCommandType, EfemCommand), Func<ITaskT>> _creators = new Dictionary<(EfemCommandType, EfemCommand), Func<ITaskT>>();

        /// <summary>
        /// Registers 41 pairs: 23 MOV, 10 GET and 8 SET. ERROR, CLAMP, MODE, TRANSREQ, EVENT, CSTID
        /// and THICKNESS each appear under both GET and SET with different tasks; for example,
        /// (GET, ERROR) goes to QueryErrorTask and (SET, ERROR) to ClearErrorTask.
        /// </summary>
        public TaskFactory()
        {
            Add<InitTask>(EfemCommandType.MOV, EfemCommand.INIT);
            Add<OrgshTask>(EfemCommandType.MOV, EfemCommand.ORGSH);
            Add<HomeTask>(EfemCommandType.MOV, EfemCommand.HOME);
            Add<LockTask>(EfemCommandType.MOV, EfemCommand.LOCK);
            Add<UnlockTask>(EfemCommandType.MOV, EfemCommand.UNLOCK);
            Add<DockTask>(EfemCommandType.MOV, EfemCommand.DOCK);
            Add<UnDockTask>(EfemCommandType.MOV, EfemCommand.UNDOCK);
            Add<OpenTask>(EfemCommandType.MOV, EfemCommand.OPEN);
            Add<WafshTask>(EfemCommandType.MOV, EfemCommand.WAFSH);
            Add<CloseDoorTask>(EfemCommandType.MOV, EfemCommand.CLOSE);
            Add<PickTask>(EfemCommandType.MOV, EfemCommand.LOAD);
            Add<PlaceTask>(EfemCommandType.MOV, EfemCommand.UNLOAD);
            Add<GotoTask>(EfemCommandType.MOV, EfemCommand.GOTO);
            Add<TransferTask>(EfemCommandType.MOV, EfemCommand.TRANS);
            Add<ExchangeTask>(EfemCommandType.MOV, EfemCommand.CHANGE);
            Add<MpntTask>(EfemCommandType.MOV, EfemCommand.MPNT);
            Add<AlignTaskEx>(EfemCommandType.MOV, EfemCommand.ALIGN);
            Add<AlignTaskEx2>(EfemCommandType.MOV, EfemCommand.ALIGN2);
            Add<LiftTask>(EfemCommandType.MOV, EfemCommand.LIFT);
            Add<HoldTask>(EfemCommandType.MOV, EfemCommand.HOLD);
            Add<RestrTask>(EfemCommandType.MOV, EfemCommand.RESTR);
            Add<AbortTask>(EfemCommandType.MOV, EfemCommand.ABORT);
            Add<EmsTask>(EfemCommandType.MOV, EfemCommand.EMS);

            Add<QueryWaferMappingTask>(EfemCommandType.GET, EfemCommand.MAPDT);
            Add<QueryErrorTask>(EfemCommandType.GET, EfemCommand.ERROR);
            Add<GetClampTask>(EfemCommandType.GET, EfemCommand.CLAMP);
            Add<QueryStateTask>(EfemCommandType.GET, EfemCommand.STATE);
            Add<QueryModeTask>(EfemCommandType.GET, EfemCommand.MODE);
            Add<QueryTransferTask>(EfemCommandType.GET, EfemCommand.TRANSREQ);
            Add<SigStatTask>(EfemCommandType.GET, EfemCommand.SIGSTAT);
            Add<QueryEventTask>(EfemCommandType.GET, EfemCommand.EVENT);
            Add<CstidTask>(EfemCommandType.GET, EfemCommand.CSTID);
            Add<GetThicknessTask>(EfemCommandType.GET, EfemCommand.THICKNESS);

            Add<ClearErrorTask>(EfemCommandType.SET, EfemCommand.ERROR);
            Add<SetClampTask>(EfemCommandType.SET, EfemCommand.CLAMP);
            Add<SetModeTask>(EfemCommandType.SET, EfemCommand.MODE);
            Add<SetTransferTask>(EfemCommandType.SET, EfemCommand.TRANSREQ);
            Add<SigoutTask>(EfemCommandType.SET, EfemCommand.SIGOUT);
            Add<SetEventTask>(EfemCommandType.SET, EfemCommand.EVENT);
            Add<SetCstidTask>(EfemCommandType.SET, EfemCommand.CSTID);
            Add<ThicknessTask>(EfemCommandType.SET, EfemCommand.THICKNESS);
        }

        /// <summary>
        /// Uses the indexer, so registering the same pair twice keeps the later task class instead
        /// of throwing.
        /// </summary>
        private void Add<T>(EfemCommandType type, EfemCommand command) where T : ITask, new()
        {
            // The lambda captures type and command, so each call yields a new TaskT<T> already
            // tagged with its pair.
            _creators[(type, command)] = () => new TaskT<T>(type, command);
        }

        /// <summary>
        /// True for any pair that is not registered. For example, (GET, INIT) is unsupported
        /// because INIT is only under MOV, and (MOV, STATE) because STATE is only under GET.
        /// </summary>
        public bool UnSupport(EfemCommandType type, EfemCommand command)
        {
            return !_creators.ContainsKey((type, command));
        }

        public ITaskT Create(EfemCommandType type, EfemCommand command)
        {
            Func<ITaskT> creator;
            // Returns null for an unsupported pair, so callers either check UnSupport first or
            // test the result; a supported pair runs its creator and returns a new task on every
            // call.
            return _creators.TryGetValue((type, command), out creator) ? creator() : null;
        }
    }
}
