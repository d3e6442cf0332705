/*
 * Simulates the magnet power supply's current and field. Setpoints are held in amps, and the
 * output current moves linearly toward them over stopwatch time; reads of CurrentInAmps or Field
 * drive that progress by calling UpdatePowerStatus. Reaching the setpoint sets a completion latch,
 * which QueryCurrentRampDone reports once before returning the status to HOLD. While the
 * persistent switch heater is on, the persistent current and field follow the output.
 */
using System;
using MCSPlatformCommon.Communicators;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;

namespace PrisaDex.MercuryIps;

public class MercuryIpsSimulator
{
	private const double DefaultRampRate = 0.01;

	private const double DefaultFieldConstant = 9.25;

	private const double ErrorMargin = 0.003;

	private const double DefaultComplianceVoltage = 2.5;

	private readonly IStopwatch stopwatch;

	private double currentSetPoint;

	private Field fieldSetPoint;

	private double rampRateInTeslaPerSecond;

	private double maxVoltage;

	private double maxRampRate;

	private bool connected;

	private bool on;

	private bool error;

	private bool currentRampCompleteLatched;

	private bool newRampStarted;

	private double currentAtStartOfRamp;

	private bool ignoreUpdatePowerStatus;

	private double outCurrent;

	public bool Connected
	{
		get
		{
			return connected;
		}
		set
		{
			connected = value;
			stopwatch.Reset();
            // Connecting resets the stopwatch, sets HOLD, and snapshots the present output as the
            // persistent values; reading CurrentInAmps updates that output first.
            if (value)
			{
				RampStatus = "HOLD";
				PersistentCurrentInAmps = CurrentInAmps;
				PersistentField = Field;
			}
        }
	}

	public ICommunicationLogger? CommunicationLogger { get; set; }

	public string SystemCatalog => ":DEV:GRPS:PSU:DEV:GRPX:PSU:DEV:GRPY:PSU:DEV:GRPZ:PSU:DEV:MB1.T1:TEMP:DEV:PSU.M1:PSU\r\n";

	public string RampStatus { get; set; } = "HOLD";


	public double MaxRampRateInAmpsPerSecond => 1.0;

	public Field FieldSetPoint
	{
		get
		{
			return fieldSetPoint;
		}
		set
		{
			Field field = value?.ConvertTo(FieldUnits.Tesla);
			if (field == null || !field.Value.HasValue)
			{
				throw new InvalidOperationException("Passed setpoint has no value!");
			}
			fieldSetPoint = field;
			// Example: 2 T at 9.25 A/T sets an 18.5 A target through the CurrentInAmps setter,
			// which clamps it and starts a ramp.
			CurrentInAmps = field.Value!.Value * FieldConstantInAmpsPerTesla;
			WriteLine($"Setpoint  {value}");
			UpdatePowerStatus();
		}
	}

	public Field Field
	{
		get
		{
			UpdatePowerStatus();
			return Field.Tesla(CurrentInAmps / FieldConstantInAmpsPerTesla);
		}
	}

	public Field PersistentField { get; set; }

	public double PersistentCurrentInAmps { get; set; }

	public double SimulatorRampRateScaleFactor { get; set; }

	public double FieldConstantInAmpsPerTesla { get; set; }

	public double CurrentInAmps
	{
		get
		{
			UpdatePowerStatus();
			return outCurrent;
		}
		set
		{
			try
			{
				// Updates are held off while the ramp state is reset; the next update records the
				// start current.
				ignoreUpdatePowerStatus = true;
				currentRampCompleteLatched = false;
				newRampStarted = true;
				RampStatus = "RTOS";
				stopwatch.Restart();
				// The target is clamped to plus or minus MaxFieldControlCurrentInAmps: with the
				// default 118 A, 200 becomes 118 and -200 becomes -118.
				currentSetPoint = ((value <= 0.0 - MaxFieldControlCurrentInAmps) ? (0.0 - MaxFieldControlCurrentInAmps) : ((!(value >= MaxFieldControlCurrentInAmps)) ? value : MaxFieldControlCurrentInAmps));
			}
			finally
			{
				ignoreUpdatePowerStatus = false;
			}
		}
	}

	public double MaxFieldControlCurrentInAmps { get; private set; }

	public double RampRateInTeslaPerSecond
	{
		get
		{
			return rampRateInTeslaPerSecond;
		}
		set
		{
			// Only an upper limit applies: with the default limit of 50, a request of 60 is stored
			// as 50.
			rampRateInTeslaPerSecond = ((value <= maxRampRate) ? value : maxRampRate);
		}
	}

	public bool PersistentSwitchHeaterOn { get; set; }

	public double ComplianceVoltage { get; set; }

	public MercuryIpsSimulator(IStopwatch stopwatch)
	{
		// Limits are set first because the ramp rate assignment below is clamped against
		// maxRampRate.
		SetOutputLimits(118.0, 5.0, 50.0);
		currentSetPoint = 0.0;
		fieldSetPoint = Field.Tesla(0.0);
		FieldConstantInAmpsPerTesla = 9.25;
		RampRateInTeslaPerSecond = 0.01;
		on = true;
		error = false;
		this.stopwatch = stopwatch;
		outCurrent = 0.0;
		PersistentCurrentInAmps = 0.0;
		PersistentField = Field.Tesla(0.0);
		currentRampCompleteLatched = false;
		newRampStarted = false;
		ignoreUpdatePowerStatus = false;
		PersistentSwitchHeaterOn = true;
		ComplianceVoltage = 2.5;
		SimulatorRampRateScaleFactor = 20.0;
	}

	public void SetOutputLimits(double current, double voltage, double rampRate)
	{
		MaxFieldControlCurrentInAmps = current;
		maxVoltage = voltage;
		maxRampRate = rampRate;
	}

	public double[] GetOutputLimits()
	{
		return new double[3] { MaxFieldControlCurrentInAmps, maxVoltage, maxRampRate };
	}

	public bool QueryCurrentRampDone()
	{
		UpdatePowerStatus();
		// The latch is cleared on read, so each completed ramp is reported once.
		bool result = currentRampCompleteLatched;
		currentRampCompleteLatched = false;
        if (result)
        {
            RampStatus = "HOLD";
		}
        return result;
	}

	public void ConfigureOutput(bool onOff)
	{
		on = onOff;
		if (!on)
		{
			// Output off starts a new ramp to zero from the present current.
			CurrentInAmps = 0.0;
		}
		// A setpoint matching -3.141 to the given precision sets the error flag.
		if (FieldSetPoint.Value.HasValue && MathHelper.AreEqual(-3.141, FieldSetPoint.Value.Value, 4))
		{
			TriggerQuenchError();
		}
		UpdatePowerStatus();
	}

	public void TriggerQuenchError()
	{
		error = true;
	}

	private void ExecuteQuenchStateMachine()
	{
		if (!error)
		{
			return;
		}
		if (FieldSetPoint.Value.HasValue && !FieldSetPoint.Value.Value.Equals(0.0))
		{
			FieldSetPoint = FieldUnits.Tesla.CreateField(0.0);
		}
		UpdatePowerStatus();
	}

	private void UpdatePowerStatus()
	{
		// Makes the call a no-op while an update or a ramp reset is already in progress.
		if (ignoreUpdatePowerStatus)
		{
			return;
		}
		try
		{
			ignoreUpdatePowerStatus = true;
			double num = RampRateInTeslaPerSecond;
			// Example: the default 0.01 with scale factor 20 advances the output current by 0.2
			// per second.
			num *= SimulatorRampRateScaleFactor;
			double num2 = currentSetPoint;
			if (num2.Equals(outCurrent))
			{
				// The ramp is latched complete only when no new ramp was just started, so a
				// setpoint equal to the output still needs one more update before it reports done.
				// A ramp already reported (status back to HOLD) is not latched again.
				currentRampCompleteLatched = !newRampStarted && RampStatus != "HOLD";
				newRampStarted = false;
				return;
			}
			if (newRampStarted)
			{
				currentAtStartOfRamp = outCurrent;
				newRampStarted = false;
			}
			int num3 = ((num2 < outCurrent) ? (-1) : 1);
			// With the output off, a step that does not reduce the magnitude of the current is
			// skipped, so only ramps toward zero progress.
			if (((Math.Abs(num2) < Math.Abs(outCurrent)) ? (-1) : 1) > 0 && !on)
			{
				return;
			}
			double num4 = (double)stopwatch.ElapsedMilliseconds / 1000.0;
			// Example: from 0 A toward 18.5 A at 0.2 per second, 10 s of stopwatch time gives 2.0
			// A.
			double num5 = currentAtStartOfRamp + num4 * num * (double)num3;
			if (num2 == 0.0)
			{
				WriteLine($"***Ramping to zero {num5}");
			}
			int num6 = ((num2 < num5) ? (-1) : 1);
			// Within 0.003 of the target, or once the step has passed it, the output snaps to the
			// target and the ramp is latched complete.
			if (Math.Abs(num2 - num5) < 0.003 || num3 != num6)
			{
				outCurrent = num2;
				currentRampCompleteLatched = true;
				WriteLine("Latching currentRampComplete");
			}
			else
			{
				outCurrent = num5;
			}
			// The persistent values follow the output only while the heater is on; otherwise they
			// keep their last value.
			if (PersistentSwitchHeaterOn)
			{
				PersistentCurrentInAmps = outCurrent;
				PersistentField = Field.Tesla(outCurrent / FieldConstantInAmpsPerTesla);
			}
		}
		finally
		{
			ignoreUpdatePowerStatus = false;
		}
	}

	private void WriteLine(string data)
	{
	}
}
