/*
 * Shows the stored device records in a sorted list and edits one record at a time in a form, with
 * add, save, delete, reload and new-record actions. A record's data moves from CoreDeviceService
 * into the list, then into a DeviceRecordFormState and the form controls, and back as a
 * FendezaDevice when saving. Each change that succeeds is followed by ReloadAsync, which rebuilds
 * the list, chooses which item is selected and refills the form. While the reload runs, the
 * _isLoadingSelection flag keeps the list's selection handler from writing to the form a second
 * time.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.ApplicationModel.Resources;
using VelneRo.Core.DataBases;
using VelneRo.Services;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace VelneRo.Views;

public sealed partial class DeviceRecordEditorControl : UserControl
{
	private readonly CoreDeviceService _coreDeviceService = new();
	private readonly ObservableCollection<DeviceRecordListItem> _items = new();
	private readonly ResourceLoader _resourceLoader = new();
	/// <summary>
	/// Set only inside ReloadAsync; while true, OnDeviceSelectionChanged ignores the selection
	/// changes that rebuilding the list causes.
	/// </summary>
	private bool _isLoadingSelection;

	public DeviceRecordEditorControl()
	{
		InitializeComponent();
		// The list binds to this one collection for the control's lifetime, so reloads clear and
		// refill it rather than replacing it.
		DeviceListView.ItemsSource = _items;
		Loaded += OnLoaded;
	}

	private async void OnLoaded(object sender, RoutedEventArgs e)
	{
		await ReloadAsync();
	}

	/// <summary>
	/// Reselects the record whose Id is typed in the Id box, if any, and overwrites unsaved form
	/// edits with the stored values.
	/// </summary>
	private async void OnReloadClick(object sender, RoutedEventArgs e)
	{
		await ReloadAsync(GetCurrentRecordId());
	}

	private void OnNewClick(object sender, RoutedEventArgs e)
	{
		// Clearing the selection raises SelectionChanged with no selected item, which the handler
		// ignores, so the blank form set next is not overwritten.
		DeviceListView.SelectedItem = null;
		ApplyFormState(CreateDefaultFormState());
		HideStatus();
	}

	/// <summary>
	/// The form may leave Id blank here, in which case one is generated, and the record is checked
	/// for a duplicate Id and serial number before saving.
	/// </summary>
	private async void OnAddClick(object sender, RoutedEventArgs e)
	{
		await SaveRecordAsync(
			allowGeneratedId: true,
			isNewRecord: true,
			successStatusKey: "DeviceEditorTab_Status_AddSucceeded",
			failureStatusKey: "DeviceEditorTab_Status_AddFailed");
	}

	/// <summary>
	/// Requires an Id and skips the duplicate checks, so the typed Id may match a record already in
	/// the list.
	/// </summary>
	private async void OnSaveClick(object sender, RoutedEventArgs e)
	{
		await SaveRecordAsync(
			allowGeneratedId: false,
			isNewRecord: false,
			successStatusKey: "DeviceEditorTab_Status_SaveSucceeded",
			failureStatusKey: "DeviceEditorTab_Status_SaveFailed");
	}

	private async void OnDeleteClick(object sender, RoutedEventArgs e)
	{
		HideStatus();

		string? id = GetCurrentRecordId();
		if (string.IsNullOrWhiteSpace(id))
		{
			ShowStatus(GetString("DeviceEditorTab_Status_SelectRecordToDelete"), InfoBarSeverity.Informational);
			return;
		}

		// The Id comes from the text box rather than the list selection, so an Id typed by hand is
		// what gets deleted.
		bool confirmed = await ConfirmDeleteAsync(id);
		if (!confirmed)
		{
			return;
		}

		bool removed = await _coreDeviceService.DeleteFendezaDeviceRecordByIdAsync(id);
		if (!removed)
		{
			ShowStatus(GetString("DeviceEditorTab_Status_DeleteFailed"), InfoBarSeverity.Error);
			return;
		}

		// The reload selects the first record. The selection is then cleared and the form reset
		// to a blank new-record state, as New does, so list and form agree.
		await ReloadAsync();
		DeviceListView.SelectedItem = null;
		ApplyFormState(CreateDefaultFormState());
		ShowStatus(GetString("DeviceEditorTab_Status_DeleteSucceeded"), InfoBarSeverity.Success);
	}

	private void OnDeviceSelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Skips updates caused by ReloadAsync and by clearing the selection, when SelectedItem is
		// null.
		if (_isLoadingSelection || DeviceListView.SelectedItem is not DeviceRecordListItem selectedItem)
		{
			return;
		}

		ApplyFormState(DeviceRecordFormState.FromRecord(selectedItem.Record));
		HideStatus();
	}

	/// <summary>
	/// Reads and validates the form, checks duplicates only for new records, saves through the
	/// service, then reloads with the saved Id so that record stays selected. Any failure shows a
	/// status and stops before the reload.
	/// </summary>
	private async Task SaveRecordAsync(
		bool allowGeneratedId,
		bool isNewRecord,
		string successStatusKey,
		string failureStatusKey)
	{
		HideStatus();

		DeviceRecordFormState formState;
		try
		{
			// Validation and parse errors arrive as InvalidOperationException carrying a localized
			// message, which is shown as it is.
			formState = ReadFormState(allowGeneratedId);
		}
		catch (InvalidOperationException ex)
		{
			ShowStatus(ex.Message, InfoBarSeverity.Error);
			return;
		}

		FendezaDevice record = formState.ToFendezaDevice();
		string recordId = record.Id ?? string.Empty;
		string serialNumber = record.SerialNumber ?? string.Empty;

		// Duplicates are checked against the list from the last reload, not against the store
		// itself.
		if (isNewRecord)
		{
			if (HasDuplicateRecordId(recordId))
			{
				ShowStatus(GetString("DeviceEditorTab_Status_DuplicateId"), InfoBarSeverity.Warning);
				return;
			}

			if (HasDuplicateSerialNumber(serialNumber))
			{
				ShowStatus(GetString("DeviceEditorTab_Status_DuplicateSerial"), InfoBarSeverity.Warning);
				return;
			}
		}

		bool succeeded = await _coreDeviceService.SaveFendezaDeviceRecordAsync(record);
		if (!succeeded)
		{
			ShowStatus(GetString(failureStatusKey), InfoBarSeverity.Error);
			return;
		}

		// Uses recordId, which may have been generated by ReadFormState, so a newly added record
		// becomes the selected one.
		await ReloadAsync(recordId);
		ShowStatus(GetString(successStatusKey), InfoBarSeverity.Success);
	}

	private async Task ReloadAsync(string? selectedId = null)
	{
		FendezaDevice[] records = await _coreDeviceService.GetFendezaDeviceRecordsAsync();
		// Sorts by Name, or by SerialNumber when the name is blank, ignoring case, with ties
		// broken by serial number. Records named "beta" and "Gamma", plus an unnamed one with
		// serial "ALPHA-1", come out as ALPHA-1, beta, Gamma.
		System.Collections.Generic.List<FendezaDevice> orderedRecords = records
			.Select(static record => new FendezaDevice(record))
			.OrderBy(static record => string.IsNullOrWhiteSpace(record.Name) ? record.SerialNumber : record.Name, StringComparer.OrdinalIgnoreCase)
			.ThenBy(static record => record.SerialNumber, StringComparer.OrdinalIgnoreCase)
			.ToList();

		// Localized fallback strings are read once per reload and passed to every list item.
		string displayNameFallback = GetString("DeviceEditorTab_DisplayName_Empty");
		string secondaryFallback = GetString("DeviceEditorTab_SecondaryText_NoSerial");
		string secondaryIdFallback = GetString("DeviceEditorTab_SecondaryText_NoId");
		string secondaryFormat = GetString("DeviceEditorTab_SecondaryText_Format");

		_isLoadingSelection = true;
		try
		{
			_items.Clear();
			foreach (FendezaDevice record in orderedRecords)
			{
				_items.Add(new DeviceRecordListItem(
					record,
					displayNameFallback,
					secondaryFallback,
					secondaryIdFallback,
					secondaryFormat));
			}

			// Matches Ids ignoring case; a null selectedId matches only a record whose Id is also
			// null.
			DeviceRecordListItem? selectedItem = _items.FirstOrDefault(item =>
				string.Equals(item.Record.Id, selectedId, StringComparison.OrdinalIgnoreCase));

			if (selectedItem is not null)
			{
				DeviceListView.SelectedItem = selectedItem;
				ApplyFormState(DeviceRecordFormState.FromRecord(selectedItem.Record));
				return;
			}

			// With no match, the first item is selected; an empty list leaves a blank new-record
			// form.
			if (_items.Count > 0)
			{
				DeviceListView.SelectedItem = _items[0];
				ApplyFormState(DeviceRecordFormState.FromRecord(_items[0].Record));
				return;
			}

			DeviceListView.SelectedItem = null;
			ApplyFormState(CreateDefaultFormState());
		}
		finally
		{
			// Runs on every return path above, so the selection handler works again after any
			// reload.
			_isLoadingSelection = false;
		}
	}

	private static DeviceRecordFormState CreateDefaultFormState()
	{
		return new DeviceRecordFormState();
	}

	/// <summary>
	/// Writes every form control from the state. The title reads as new when the Id is blank and
	/// otherwise includes the Id.
	/// </summary>
	private void ApplyFormState(DeviceRecordFormState state)
	{
		EditorTitleTextBlock.Text = string.IsNullOrWhiteSpace(state.Id)
			? GetString("DeviceEditorTab_EditorTitleNew")
			: string.Format(CultureInfo.CurrentCulture, GetString("DeviceEditorTab_EditorTitleEditFormat"), state.Id);
		IdTextBox.Text = state.Id;
		SerialNumberTextBox.Text = state.SerialNumber;
		NameTextBox.Text = state.Name ?? string.Empty;
		IsConnectedToggleSwitch.IsOn = state.IsConnected;
		AssociatedDisplayIdTextBox.Text = state.AssociatedDisplayId ?? string.Empty;
		AssociatedDisplayNameTextBox.Text = state.AssociatedDisplayName ?? string.Empty;
		LedColorTextBox.Text = state.LedColor ?? string.Empty;
		// Numbers are written in the invariant culture so that ParseNullableInt and
		// ParseNullableDouble can read them back.
		LedDimmingPercentTextBox.Text = state.LedDimmingPercent?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
		// Index 0 of these combo boxes means unset, 1 means true and 2 means false, matching
		// ReadNullableBool.
		SelectNullableBool(IsEnabledComboBox, state.IsEnabled);
		SelectNullableBool(IsLedEnabledComboBox, state.IsLedEnabled);
		RotationM11TextBox.Text = FormatNullableDouble(state.RotationM11);
		RotationM12TextBox.Text = FormatNullableDouble(state.RotationM12);
		RotationM13TextBox.Text = FormatNullableDouble(state.RotationM13);
		RotationM21TextBox.Text = FormatNullableDouble(state.RotationM21);
		RotationM22TextBox.Text = FormatNullableDouble(state.RotationM22);
		RotationM23TextBox.Text = FormatNullableDouble(state.RotationM23);
		RotationM31TextBox.Text = FormatNullableDouble(state.RotationM31);
		RotationM32TextBox.Text = FormatNullableDouble(state.RotationM32);
		RotationM33TextBox.Text = FormatNullableDouble(state.RotationM33);
	}

	/// <summary>
	/// Builds a state from the controls or throws InvalidOperationException with a localized
	/// message. The serial number is required and is checked first.
	/// </summary>
	private DeviceRecordFormState ReadFormState(bool allowGeneratedId)
	{
		string serialNumber = SerialNumberTextBox.Text.Trim();
		if (string.IsNullOrWhiteSpace(serialNumber))
		{
			throw new InvalidOperationException(GetString("DeviceEditorTab_Error_SerialRequired"));
		}

		string id = IdTextBox.Text.Trim();
		if (string.IsNullOrWhiteSpace(id))
		{
			if (!allowGeneratedId)
			{
				throw new InvalidOperationException(GetString("DeviceEditorTab_Error_IdRequired"));
			}

			// A blank Id is filled with one made from the serial number, but only when the caller
			// allows it, as Add does.
			id = FendezaDeviceStore.CreateDebugRecordId(serialNumber);
		}
		else if (IsConnectedToggleSwitch.IsOn
			&& string.Equals(
				id,
				FendezaDeviceStore.CreatePlaceholderRecordId(serialNumber),
				StringComparison.OrdinalIgnoreCase))
		{
			// When the device is marked connected and the Id equals the placeholder Id for this
			// serial, ignoring case, it is replaced with the generated Id.
			id = FendezaDeviceStore.CreateDebugRecordId(serialNumber);
		}

		// Name is stored untrimmed, while optional text fields become null when blank and are
		// otherwise trimmed.
		return new DeviceRecordFormState
		{
			Id = id,
			SerialNumber = serialNumber,
			Name = NameTextBox.Text,
			IsConnected = IsConnectedToggleSwitch.IsOn,
			IsEnabled = ReadNullableBool(IsEnabledComboBox),
			AssociatedDisplayId = NullIfWhiteSpace(AssociatedDisplayIdTextBox.Text),
			AssociatedDisplayName = NullIfWhiteSpace(AssociatedDisplayNameTextBox.Text),
			IsLedEnabled = ReadNullableBool(IsLedEnabledComboBox),
			LedColor = NullIfWhiteSpace(LedColorTextBox.Text),
			LedDimmingPercent = ParseNullableInt(LedDimmingPercentTextBox.Text, GetString("DeviceEditorTab_LedDimmingLabelValue")),
			RotationM11 = ParseNullableDouble(RotationM11TextBox.Text, "M11"),
			RotationM12 = ParseNullableDouble(RotationM12TextBox.Text, "M12"),
			RotationM13 = ParseNullableDouble(RotationM13TextBox.Text, "M13"),
			RotationM21 = ParseNullableDouble(RotationM21TextBox.Text, "M21"),
			RotationM22 = ParseNullableDouble(RotationM22TextBox.Text, "M22"),
			RotationM23 = ParseNullableDouble(RotationM23TextBox.Text, "M23"),
			RotationM31 = ParseNullableDouble(RotationM31TextBox.Text, "M31"),
			RotationM32 = ParseNullableDouble(RotationM32TextBox.Text, "M32"),
			RotationM33 = ParseNullableDouble(RotationM33TextBox.Text, "M33")
		};
	}

	/// <summary>
	/// Compares Ids ignoring case, so "Dev1" and "dev1" count as the same.
	/// </summary>
	private bool HasDuplicateRecordId(string id)
	{
		return _items.Any(item => string.Equals(item.Record.Id, id, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// The stored serial is trimmed before comparing, to match the trimmed serial from
	/// ReadFormState; case is ignored.
	/// </summary>
	private bool HasDuplicateSerialNumber(string serialNumber)
	{
		return _items.Any(item => string.Equals(
			item.Record.SerialNumber?.Trim(),
			serialNumber,
			StringComparison.OrdinalIgnoreCase));
	}

	private async Task<bool> ConfirmDeleteAsync(string id)
	{
		// WinUI needs XamlRoot set before showing the dialog. Close is the default button, so
		// pressing Enter cancels the delete.
		ContentDialog dialog = new()
		{
			Title = GetString("DeviceEditorTab_DeleteDialog_Title"),
			Content = string.Format(
				CultureInfo.CurrentCulture,
				GetString("DeviceEditorTab_DeleteDialog_ContentFormat"),
				id),
			PrimaryButtonText = GetString("DeviceEditorTab_DeleteDialog_PrimaryButton"),
			CloseButtonText = GetString("DeviceEditorTab_DeleteDialog_CloseButton"),
			DefaultButton = ContentDialogButton.Close,
			XamlRoot = XamlRoot
		};

		// Only the primary button confirms; closing the dialog any other way returns false.
		ContentDialogResult result = await dialog.ShowAsync();
		return result == ContentDialogResult.Primary;
	}

	/// <summary>
	/// Returns the trimmed text, which is empty rather than null when the box is blank.
	/// </summary>
	private string? GetCurrentRecordId()
	{
		return IdTextBox.Text.Trim();
	}

	/// <summary>
	/// "G" with the invariant culture writes the shortest round-trippable form, using '.' as the
	/// decimal point; null gives an empty box.
	/// </summary>
	private static string FormatNullableDouble(double? value)
	{
		return value?.ToString("G", CultureInfo.InvariantCulture) ?? string.Empty;
	}

	/// <summary>
	/// Blank or whitespace-only input becomes null and anything else is trimmed.
	/// </summary>
	private static string? NullIfWhiteSpace(string? value)
	{
		return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
	}

	private string GetString(string key)
	{
		return ResourceHelper.GetString(_resourceLoader, key);
	}

	private string GetFormattedString(string key, string label)
	{
		return string.Format(CultureInfo.CurrentCulture, GetString(key), label);
	}

	/// <summary>
	/// Blank input means no value. Otherwise the text must be a whole number in the invariant
	/// culture, so "-5" parses but "5.0" fails and throws with the field label in the message.
	/// </summary>
	private int? ParseNullableInt(string? value, string label)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return null;
		}

		if (!int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
		{
			throw new InvalidOperationException(GetFormattedString("DeviceEditorTab_Error_IntegerFormat", label));
		}

		return result;
	}

	private double? ParseNullableDouble(string? value, string label)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return null;
		}

		// Float plus AllowThousands in the invariant culture accepts exponents and comma grouping,
		// so "1,234.5" reads as 1234.5 and "1e3" as 1000.
		if (!double.TryParse(
			value.Trim(),
			NumberStyles.Float | NumberStyles.AllowThousands,
			CultureInfo.InvariantCulture,
			out double result))
		{
			throw new InvalidOperationException(GetFormattedString("DeviceEditorTab_Error_NumberFormat", label));
		}

		return result;
	}

	/// <summary>
	/// Any index other than 1 or 2, including -1 for no selection, reads as null.
	/// </summary>
	private static bool? ReadNullableBool(ComboBox comboBox)
	{
		return comboBox.SelectedIndex switch
		{
			1 => true,
			2 => false,
			_ => null
		};
	}

	private static void SelectNullableBool(ComboBox comboBox, bool? value)
	{
		comboBox.SelectedIndex = value switch
		{
			true => 1,
			false => 2,
			_ => 0
		};
	}

	/// <summary>
	/// Reuses the single InfoBar, replacing any message that is already shown.
	/// </summary>
	private void ShowStatus(string message, InfoBarSeverity severity)
	{
		StatusInfoBar.Message = message;
		StatusInfoBar.Severity = severity;
		StatusInfoBar.IsOpen = true;
	}

	private void HideStatus()
	{
		StatusInfoBar.IsOpen = false;
	}

	/// <summary>
	/// Holds the form values between the controls and FendezaDevice. A new field has to be added to
	/// ApplyFormState, ReadFormState and both mapping methods.
	/// </summary>
	private sealed class DeviceRecordFormState
	{
		/// <summary>
		/// The required text fields default to empty so a new state gives a blank form.
		/// </summary>
		public string Id { get; init; } = string.Empty;

		public string SerialNumber { get; init; } = string.Empty;

		public string Name { get; init; } = string.Empty;

		public bool IsConnected { get; init; }

		public bool? IsEnabled { get; init; }

		public string? AssociatedDisplayId { get; init; }

		public string? AssociatedDisplayName { get; init; }

		public bool? IsLedEnabled { get; init; }

		public string? LedColor { get; init; }

		public int? LedDimmingPercent { get; init; }

		public double? RotationM11 { get; init; }

		public double? RotationM12 { get; init; }

		public double? RotationM13 { get; init; }

		public double? RotationM21 { get; init; }

		public double? RotationM22 { get; init; }

		public double? RotationM23 { get; init; }

		public double? RotationM31 { get; init; }

		public double? RotationM32 { get; init; }

		public double? RotationM33 { get; init; }

		/// <summary>
		/// Maps field by field; Id and SerialNumber are never null here.
		/// </summary>
		public FendezaDevice ToFendezaDevice()
		{
			return new FendezaDevice
			{
				Id = Id,
				SerialNumber = SerialNumber,
				Name = Name,
				IsConnected = IsConnected,
				IsEnabled = IsEnabled,
				AssociatedDisplayId = AssociatedDisplayId,
				AssociatedDisplayName = AssociatedDisplayName,
				IsLedEnabled = IsLedEnabled,
				LedColor = LedColor,
				LedDimmingPercent = LedDimmingPercent,
				RotationM11 = RotationM11,
				RotationM12 = RotationM12,
				RotationM13 = RotationM13,
				RotationM21 = RotationM21,
				RotationM22 = RotationM22,
				RotationM23 = RotationM23,
				RotationM31 = RotationM31,
				RotationM32 = RotationM32,
				RotationM33 = RotationM33
			};
		}

		/// <summary>
		/// Turns a null Id, SerialNumber or Name into an empty string, so a record without an Id
		/// opens with the new-record title.
		/// </summary>
		public static DeviceRecordFormState FromRecord(FendezaDevice record)
		{
			return new DeviceRecordFormState
			{
				Id = record.Id ?? string.Empty,
				SerialNumber = record.SerialNumber ?? string.Empty,
				Name = record.Name ?? string.Empty,
				IsConnected = record.IsConnected,
				IsEnabled = record.IsEnabled,
				AssociatedDisplayId = record.AssociatedDisplayId,
				AssociatedDisplayName = record.AssociatedDisplayName,
				IsLedEnabled = record.IsLedEnabled,
				LedColor = record.LedColor,
				LedDimmingPercent = record.LedDimmingPercent,
				RotationM11 = record.RotationM11,
				RotationM12 = record.RotationM12,
				RotationM13 = record.RotationM13,
				RotationM21 = record.RotationM21,
				RotationM22 = record.RotationM22,
				RotationM23 = record.RotationM23,
				RotationM31 = record.RotationM31,
				RotationM32 = record.RotationM32,
				RotationM33 = record.RotationM33
			};
		}
	}
}
