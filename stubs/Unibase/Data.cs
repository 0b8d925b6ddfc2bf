// Stand-in for the Unibase platform's data objects: entities, infos, requests with their
// transactions, and responses. The data lives on the machine's PostgreSQL (see Database.cs).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Npgsql;
using Unibase.Data;
using Unibase.Data.Expressions;
using Unibase.Data.Sorting;
using Unibase.Data.Sql;
using Unibase.Security.Principal;

namespace Unibase.Platform.Data
{
    [AttributeUsage(AttributeTargets.Class)]
    public class AuditAttribute : Attribute
    {
        public AuditAttribute(bool enabled)
        {
        }
    }

    public class BaseEntity
    {
        public bool __IsNewEntity { get; set; }

        public int statusid { get; set; }
    }

    public interface IEntity<TKey>
    {
        TKey __Id { get; set; }

        string __TableName { get; }

        string __PkColumn { get; }

        bool IsTransient();
    }

    public interface IInfo
    {
        string __TableName { get; }

        SortList GetDefaultSort();
    }

    public class BaseInfo
    {
        public virtual string __PkColumn => null;

        // The query an info is read from; none: its __TableName.
        public virtual Select GetQuery() => null;

        public DateTime CreatedDate { get; set; }

        public long CreatedBy { get; set; }

        public int StatusId { get; set; }
    }

    public class NBaseInfo : BaseInfo
    {
        public virtual string __TableName => null;
    }

    // A request and the requests made from it share one transaction.
    public abstract class BaseRequest
    {
        protected BaseRequest(RequestTransaction transaction)
        {
            Transaction = transaction ?? new RequestTransaction();
        }

        public AppIdentity Identity { get; set; }

        public RequestTransaction Transaction { get; }
    }

    public class SelectRequest : BaseRequest
    {
        private Exp _filter;

        public SelectRequest() : base(null)
        {
        }

        public SelectRequest(RequestTransaction transaction) : base(transaction)
        {
        }

        public Exp Filter() => _filter;

        public SelectRequest Filter(Exp filter)
        {
            _filter = filter;
            return this;
        }

        public static SelectRequest FromRequest(ActionRequest request) => new SelectRequest(request.Transaction) { Identity = request.Identity };
    }

    public class ActionRequest : BaseRequest
    {
        public ActionRequest() : base(null)
        {
        }

        private ActionRequest(RequestTransaction transaction) : base(transaction)
        {
        }

        public static ActionRequest FromRequest(SelectRequest request) => new ActionRequest(request.Transaction) { Identity = request.Identity };

        public Task<RequestTransaction> BeginTransactionAsync() => Transaction.BeginAsync();

        public Task CommitTransactionAsync(bool endTransaction = true) => Transaction.EndAsync(true);

        public Task RollbackTransactionAsync() => Transaction.EndAsync(false);
    }

    public enum ResponseStatus
    {
        None,
        Error
    }

    public class ActionResponse
    {
        public string Message { get; set; }

        public object Result { get; set; }

        public ResponseStatus Status { get; set; }

        public string Code { get; set; }

        public static ActionResponse CreateSuccessResponse(string message, object result = null) => new ActionResponse { Message = message, Result = result };

        public static ActionResponse CreateErrorResponse(string code, string message) => new ActionResponse { Code = code, Message = message, Status = ResponseStatus.Error };
    }

    public class ActionResponse<T>
    {
        public string Message { get; set; }

        public T Result { get; set; }

        public ResponseStatus Status { get; set; }

        public string Code { get; set; }

        public static ActionResponse<T> CreateSuccessResponse(string message, T result) => new ActionResponse<T> { Message = message, Result = result };

        public static ActionResponse<T> CreateErrorResponse(string code, string message) => new ActionResponse<T> { Code = code, Message = message, Status = ResponseStatus.Error };
    }

    public class SelectResponse
    {
        public string Message { get; set; }

        public ResponseStatus Status { get; set; }
    }

    public class SelectResponse<T> : SelectResponse
    {
        public T Result { get; set; }

        public int Count { get; set; }

        public List<string> Errors { get; set; }

        public static SelectResponse<T> CreateSuccessResponse(string message, T result, int count = 0) => new SelectResponse<T> { Message = message, Result = result, Count = count };

        public static SelectResponse<T> CreateErrorResponse(string message, List<string> errors) => new SelectResponse<T> { Message = message, Errors = errors, Status = ResponseStatus.Error };
    }
}

namespace Unibase.Data
{
    // The transaction that a request and the requests made from it share; BeginTransactionAsync
    // hands out a handle to it, which is StartedLocal when that call opened it.
    public sealed class RequestTransaction : IDisposable
    {
        private readonly RequestTransaction _shared;

        internal RequestTransaction()
        {
            _shared = this;
        }

        private RequestTransaction(RequestTransaction shared, bool startedLocal)
        {
            _shared = shared;
            StartedLocal = startedLocal;
        }

        public bool StartedLocal { get; }

        internal NpgsqlConnection Connection { get; private set; }

        internal NpgsqlTransaction DbTransaction { get; private set; }

        internal async Task<RequestTransaction> BeginAsync()
        {
            if (Connection != null) return new RequestTransaction(this, false);
            Connection = await Database.OpenAsync();
            DbTransaction = await Connection.BeginTransactionAsync();
            return new RequestTransaction(this, true);
        }

        internal async Task EndAsync(bool commit)
        {
            if (Connection is null) return;
            if (commit) await DbTransaction.CommitAsync();
            else await DbTransaction.RollbackAsync();
            await Connection.DisposeAsync();
            Connection = null;
            DbTransaction = null;
        }

        // A transaction opened here and left uncommitted rolls back.
        public void Dispose()
        {
            if (StartedLocal) _shared.EndAsync(false).GetAwaiter().GetResult();
        }
    }
}
