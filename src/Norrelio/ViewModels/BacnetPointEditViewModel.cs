/*
 * Holds an editable copy of one BACnet point for binding. The constructor unpacks a BacnetPointDto
 * into observable fields, or fills defaults with a fresh GUID when none is given. GetPoint builds
 * a new DTO from the current property values, trimming the text. The three lists offer every value
 * of each enum for selection.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Bacnet;
using System.Collections.Generic;
using System.Linq;

namespace Norrelio.ViewModels;

public partial class BacnetPointEditViewModel :ObservableObject
{
    [ObservableProperty ]
    private string _id;
    [ObservableProperty]
    private string? _name;
    [ObservableProperty]
    private string? _description;
	[ObservableProperty]
	private string? _deviceEndpoint;
	[ObservableProperty]
	private BacnetObjectTypes _objectType;
	[ObservableProperty]
	private uint _instance;
	[ObservableProperty]
	private SourceValueType _dataType;
	[ObservableProperty]
	private SourceItemAccess _access;

	public List<BacnetObjectTypes> ObjectTypes { get; } = Enum.GetValues<BacnetObjectTypes>().ToList();
	public List<SourceValueType> DataTypes { get; } = Enum.GetValues<SourceValueType>().ToList();
	public List<SourceItemAccess> Accesses { get; } = Enum.GetValues<SourceItemAccess>().ToList();

	public BacnetPointEditViewModel(BacnetPointDto? point = null)
    {
        // Backing fields are set directly, so no change notifications fire during construction.
        if (point != null)
        {
            // A missing id gets a new GUID, so every edited point has an id.
            _id =  point.Id ?? Guid.NewGuid().ToString();
            _name = point.Name ?? string.Empty;
            _description = point.Description ?? string.Empty;
            _deviceEndpoint = point.DeviceEndpoint ?? string.Empty;
            // The DTO stores the object type as a number; it is cast to the enum here and back to
            // uint in GetPoint.
            _objectType = (BacnetObjectTypes)point.ObjectType;
            _instance = point.Instance;
            _dataType = point.DataType;
            _access = point.Access;
        }
        else
        {
            _id = Guid.NewGuid().ToString();
            _name = string.Empty;
            _description = string.Empty;
            _deviceEndpoint = string.Empty;
            _objectType = BacnetObjectTypes.OBJECT_ANALOG_INPUT;
            _instance = 0;
            _dataType = SourceValueType.Float;
            _access = SourceItemAccess.Read;
        }
    }
    
    public BacnetPointDto GetPoint()
    {
        // Text is trimmed only on the way out, so bound values keep typed whitespace until read;
        // null text becomes empty.
        return new BacnetPointDto
        {
            Id = Id?.Trim() ?? Guid.NewGuid().ToString(),
            Name = Name?.Trim() ?? string.Empty,
            Description = Description?.Trim() ?? string.Empty,
            DeviceEndpoint = DeviceEndpoint?.Trim() ?? string.Empty,
            ObjectType = (uint)ObjectType,
	        Instance = Instance,
	        DataType = DataType,
	        Access = Access
        };
    }
}
