/*
 * Contracts of the equipment model. A time slice holds a forest of objects for one day. Each
 * object has a type, child objects and two kinds of characteristics: constant ones with one value,
 * and variable ones holding a profile of points for the day. Type-level definitions describe the
 * characteristics, and object-level params carry the values. Typed sub-interfaces narrow values to
 * bool, double, int, string, enum codes or linked objects. Maket interfaces describe headers and
 * equipment keyed by Mrid. The collections derive from IModesCollection, so items can be looked up
 * by Id or by Name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Modes.MdModules;

namespace Modes.BusinessLogic
{
    /// <summary>
    /// Энергетический объект (ГО) в дереве оборудования
    /// </summary>
    public interface IGenObject
    {
        int Id { get; }
        int IdInner { get; }
        string Name { get; }
        string Description { get; }
        int Order { get; }
        int GridStep { get; }
        int MaxPointCount { get; }
        IGenObjectType GenObjType { get; }
        IGenObject Owner { get; }
        /// <summary>
        /// Children and Owner form the tree; GetFlatList walks Children recursively and returns the
        /// object first and then each subtree in order, which is preorder.
        /// </summary>
        ReadOnlyCollection<IGenObject> Children { get; }
        IModesTimeSlice TimeSlice { get; }
        ReadOnlyCollection<IVarParam> AllVarParams { get; }
        ReadOnlyCollection<IVarParam> VarParams { get; }
        IConstParamCollection ConstParams { get; }
        bool DataLoaded { get; }
        bool IsModified { get; }
        bool NeedsCalc { get; set; }
        bool NeedsCheck { get; set; }
        bool? IncludeInMaket { get; set; }
        bool HasError { get; }
        bool HasWarning { get; }
        ReadOnlyCollection<CheckResult> CheckResults { get; }
        /// <summary>
        /// Returns only the common IParamBase, so the caller casts to a typed var or const
        /// interface to read values.
        /// </summary>
        IParamBase this[string parameterName, bool constParam = false] { get; }
        bool HasData(int layerOffset, ValueSource source);
        IGenObject Clone();
        IGenObject CloneWithData();
        void UnloadData();
        void FinishInitialization();
        void ResetValues();
        void ResetValuesToLayer(int layerOffset, ValueSource source);
        IConstParam GetConstParam(string paramName);
        IConstParam GetConstParam(int id);
        IVarParam GetVarParam(string paramName);
        void SetVarParametersToTask(ModesTaskType task, ValueSource? source = null);
        void SetCheckResult(IVarParam property, int i, string message, CheckResultType checkResultType, int checkCode, bool onlySoCheck = false);
        void ClearCheckResults();
    }

    /// <summary>
    /// Тип энергетического объекта
    /// </summary>
    public interface IGenObjectType : IModesCollectionItem
    {
        string Description { get; }
        string XmlTag { get; }
        bool IsInfrangible { get; }
        bool IsStation { get; }
        int UseInUI { get; }
        byte[] RawIcon { get; }
        int GridStep { get; }
        /// <summary>
        /// These are definition collections of the type, whereas IGenObject.VarParams and
        /// ConstParams hold the object's own params with values.
        /// </summary>
        IVarParamCollection VarParams { get; }
        IConstParamDefenitionCollection ConstParams { get; }
    }

    public interface IGenObjectTypeCollection : IModesCollection<IGenObjectType>
    {
        /// <summary>
        /// Adds a lookup by XmlTag to the Id and Name lookups that IModesCollection already
        /// provides.
        /// </summary>
        IGenObjectType FindByXmlTag(string xmlTag);
    }

    /// <summary>
    /// Описание характеристики типа объекта
    /// </summary>
    public interface IParamDefinition : IModesCollectionItem
    {
        string Description { get; }
        string XmlTag { get; }
        int Order { get; }
        int IdValueType { get; }
        ModesValueType ValueType { get; }
    }

    public interface IVarParamDefinition : IParamDefinition
    {
        int Step { get; }
        int PointCount { get; }
        int idOtp { get; }
        bool IsInput { get; }
        bool IsRequired { get; }
        bool OnlySO { get; }
        bool IsLocal { get; }
        bool IsOuParam { get; }
        bool IsRsvParam { get; }
        bool IsVsvgoParam { get; }
        bool IsBackVsvgo { get; }
        bool IsBackRsv { get; }
        bool IsBackOy { get; }
        bool DontEditInUI { get; }
        ParamSource ParamSource { get; }
        string DefaultValue { get; }
        /// <summary>
        /// Holds one of the DefaultValueSource constants: 0 means the default is a plain value, 1
        /// means it comes from a constant characteristic.
        /// </summary>
        int? DefaultValueSource { get; }
        IModesEnumCollection EnumValues { get; }
        DateTime DTLive1 { get; }
        DateTime? DTLive2 { get; }
        LiveState liveState { get; }
        string ModesTypeName { get; }
    }

    public interface IConstParamDefinition : IParamDefinition
    {
        IModesEnumCollection EnumValues { get; }
        int idOtp { get; }
        DateTime DTLive1 { get; }
        DateTime? DTLive2 { get; }
        LiveState liveState { get; }
    }

    public interface IVarParamCollection : IModesCollection<IVarParamDefinition>
    {
        IVarParamDefinition FindByXmlTag(string xmlTag);
    }

    public interface IConstParamDefenitionCollection : IModesCollection<IConstParamDefinition>
    {
        IConstParamDefinition FindByXmlTag(string xmlTag);
    }

    /// <summary>
    /// Характеристика объекта (общая часть постоянных и переменных)
    /// </summary>
    public interface IParamBase : IModesCollectionItem
    {
        string Description { get; }
        string XmlTag { get; }
        int Order { get; }
        IGenObject Owner { get; }
        ModesValueType ValueType { get; }
    }

    /// <summary>
    /// Условно-переменная характеристика (профиль значений на сутки)
    /// </summary>
    public interface IVarParam : IParamBase
    {
        bool IsLocal { get; }
        bool IsInput { get; }
        bool IsRequired { get; }
        bool OnlySo { get; }
        bool IsOuParam { get; }
        bool IsRsvParam { get; }
        bool IsVsvgoParam { get; }
        bool DontEditInUI { get; }
        bool HasChanges { get; }
        int Step { get; }
        int PointCount { get; }
        /// <summary>
        /// Typed as object here; each typed sub-interface hides it with a new member of its own
        /// type, and a caller holding only IVarParam gets this object version.
        /// </summary>
        object DefaultValue { get; }
        Type ClrType { get; }
        /// <summary>
        /// A point can be addressed either by its index in the profile or by its time; each
        /// overload has a matching GetValue.
        /// </summary>
        void SetValue(int i, object value, bool isManual = false);
        void SetValue(DateTime time, object value, bool isManual = false);
        object GetValue(int i);
        object GetValue(DateTime time);
        void ResetEditValuesToLayer(int offset, ValueSource valueSource);
        void ResetEditValues();
        void ResetManualFlag(int i);
        PointInfo GetPointInfo(int i, ValueSource? sourceFilter, int? layerFilter);
        PointInfo GetPointInfo(int i);
        bool IsManualyEdited(int i);
        bool IsModified(int i);
        string GetComment(int i);
        object GetDefaultValue();
        void ClearEditValues();
        void UnloadData();
        bool HasData(int layerOffset, ValueSource source);
    }

    public interface IVarParamBool : IVarParam
    {
        /// <summary>
        /// isManual is an optional indexer argument, so obj[i] reads or writes with isManual false
        /// unless it is passed explicitly.
        /// </summary>
        bool? this[int i, bool isManual = false] { get; set; }
        new bool? DefaultValue { get; }
    }

    public interface IVarParamDouble : IVarParam
    {
        double? this[int i, bool isManual = false] { get; set; }
        new double? DefaultValue { get; }
    }

    public interface IVarParamInt : IVarParam
    {
        int? this[int i, bool isManual = false] { get; set; }
        new int? DefaultValue { get; }
    }

    public interface IVarParamString : IVarParam
    {
        string this[int i, bool isManual = false] { get; set; }
        new string DefaultValue { get; }
    }

    public interface IVarParamEnum : IVarParam
    {
        /// <summary>
        /// Values are enum codes; EnumValueStr turns them into names by looking the code up in
        /// EnumValues. A point with no value, or with code 3 when EnumValues has no item 3, gives
        /// null.
        /// </summary>
        int? this[int i, bool isManual = false] { get; set; }
        IModesEnumCollection EnumValues { get; }
        EnumValueStr ValueStr { get; }
        new int? DefaultValue { get; }
        string DefaultValueStr { get; }
        string ModesValueTypeName { get; }
    }

    /// <summary>
    /// Условно-постоянная характеристика (одно значение на объект)
    /// </summary>
    public interface IConstParam : IParamBase
    {
        /// <summary>
        /// The typed sub-interfaces expose only a getter for Value, so every write goes through
        /// SetValue(object).
        /// </summary>
        object GetValue();
        void SetValue(object value);
    }

    public interface IConstParamBool : IConstParam
    {
        bool? Value { get; }
    }

    public interface IConstParamDouble : IConstParam
    {
        double? Value { get; }
    }

    public interface IConstParamInt : IConstParam
    {
        int? Value { get; }
    }

    public interface IConstParamString : IConstParam
    {
        string Value { get; }
    }

    public interface IConstParamEnum : IConstParam
    {
        int? Value { get; }
        string ValueStr { get; }
        IModesEnumCollection EnumValues { get; }
    }

    public interface IConstParamLink : IConstParam
    {
        IGenObject Value { get; }
        string ValueStr { get; }
        /// <summary>
        /// Value gives a single linked object and Values the whole list of links.
        /// </summary>
        ReadOnlyCollection<IGenObject> Values { get; }
    }

    public interface IConstParamCollection : IModesCollection<IConstParam>
    {
        /// <summary>
        /// ModesCollection has a matching public virtual RemoveItem, so a collection built on it
        /// can satisfy this member.
        /// </summary>
        void RemoveItem(IConstParam constParam);
    }

    public interface IModesEnumValue : IModesCollectionItem
    {
        string Description { get; }
    }

    public interface IModesEnumCollection : IModesCollection<IModesEnumValue>
    {
    }

    /// <summary>
    /// Временной срез: лес объектов одних суток
    /// </summary>
    public interface IModesTimeSlice
    {
        ModelType SliceModelType { get; }
        ValueSource SliceValueSource { get; }
        /// <summary>
        /// The checker, calculator and auto-fill members are settable, so they can be attached to a
        /// slice after it is built.
        /// </summary>
        ICheck Checker { get; set; }
        ICalc Calculator { get; set; }
        IAutoFill AutoFill { get; set; }
        IUneditableAutoFill UneditableAutoFill { get; set; }
        ICheck LocalChecker { get; set; }
        ICalc LocalCalculator { get; set; }
        IAutoFill LocalAutoFill { get; set; }
        DateTime? DtFrom { get; }
        DateTime? DtTo { get; }
        int IdArea { get; }
        int GridStep { get; }
        /// <summary>
        /// Date is settable, while DtFrom and DtTo are read-only.
        /// </summary>
        DateTime Date { get; set; }
        /// <summary>
        /// Holds only the root objects; GetGenObjectFlatList gives every object in the slice.
        /// </summary>
        ReadOnlyCollection<IGenObject> GenTree { get; }
        bool IsReadOnly { get; }
        IGenObject FindGenObject(string typeName, string objName);
        IGenObject FindGenObjectByIdInner(int id);
        IList<IGenObject> FindGenObjectsByIdInner(IList<int> ids);
        IList<IGenObject> GetGenObjectFlatList();
        void SetVarParametersToTask(ModesTaskType taskType);
        IModesTimeSlice Clone();
    }

    public interface IEquipmentInfo
    {
        int IdInner { get; }
        bool IsAccept { get; }
        string StationDesc { get; }
        string StationName { get; }
    }

    public interface IMaketEquipmentInfo
    {
        Guid Mrid { get; }
        ReadOnlyCollection<IEquipmentInfo> EquipmentInfo { get; set; }
    }

    public interface IMaketEquipment
    {
        Guid Mrid { get; }
        ReadOnlyCollection<IGenObject> GenTree { get; }
    }

    /// <summary>
    /// Заголовок макета
    /// </summary>
    public interface IMaketHeader
    {
        Guid Mrid { get; }
        DateTime? DtCreated { get; }
        DateTime? DtReceived { get; }
        DateTime? DtSent { get; }
        DateTime DtTarget { get; }
        /// <summary>
        /// A single int holding both the posted and the processed parts; the MaketState enum builds
        /// such values by OR-ing a StatePosted and a StateProceed, and StPosted and StProceed
        /// expose the parts separately.
        /// </summary>
        int State { get; }
        int Id_Task { get; }
        bool? AfterGateClosed { get; }
        string Sender { get; }
        string Comment { get; }
        bool? CheckPassed { get; }
        bool? SigValid { get; }
        int? Id_Layer { get; }
        int? Id_AcceptLayer { get; }
        int IdArea { get; }
        bool IsStationMaket { get; }
        StatePosted StPosted { get; }
        StateProceed StProceed { get; }
        bool HasUserRgt { get; }
        string GateAnswer { get; }
        /// <summary>
        /// Each item names a crossing maket with its last send time and last object.
        /// </summary>
        OffLineCross[] CrossMaket { get; }
        string StationInners { get; }
    }

    public interface IInfoMaket
    {
        Guid Mrid { get; }
        DateTime? DtReceived { get; }
        DateTime? DtSent { get; }
        DateTime DtTarget { get; }
        int Id_Task { get; }
        int State { get; }
        int Area { get; }
        string ParentObject { get; }
        IGenObject GenObject { get; }
        StatePosted StPosted { get; }
        StateProceed StProceed { get; }
        Guid? MridSourceMaket { get; }
        int? IdInnerStation { get; }
    }
}
