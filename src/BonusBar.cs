/*
 * Tracks a timed combo meter. Amounts passed to Update build up a running total, which is split
 * across a tiered list of combo thresholds to give the number of completed tiers and the progress
 * into the next one. The meter restarts once the reset window since startTime has elapsed. After
 * expiry, the getters report an empty first tier without changing the stored data. Configure must
 * supply the thresholds and reset time before any getter or Update runs, because only BonusBarData
 * is saved and loaded.
 */
using System.Collections.Generic;
using JsonFx.Json;
using System;

public class BonusBarData {
    public TagEnum type;
    public double startTime;
    public int numComboCompletes;
    public int totalAmount;
    public int currentComboProgress;
}

/**
 * Class to handle the bonus bar at the top of the screen.
 */
public class BonusBar {

    /// <summary>
    /// Persisted state. LoadData replaces it as a whole, including the type set by Configure.
    /// </summary>
    BonusBarData m_data;

    public Action OnComboComplete;
    public Action<float> OnComboProgress;

    // Reset time, in seconds (constant per bonus)
    double m_resetTime;

    // Amounts per bonus achieved being for the first combo
    List<int> m_comboAmounts;

    public BonusBar() {
        this.m_data = new BonusBarData();
    }

    public float GetCurrentProgress() {
        if (this.HasTimeExpired()) {
            return 0.0f;
        } else {
            return this.m_data.currentComboProgress;
        }
    }

    public float GetMaxProgress() {
        if (this.HasTimeExpired()) {
            return this.m_comboAmounts[0];
        } else {
            return this.m_comboAmounts[this.m_data.numComboCompletes];
        }
    }

    public int GetComboCompletes() {
        if (this.HasTimeExpired()) {
            return 0;
        } else {
            return this.m_data.numComboCompletes;
        }
    }

    public float GetPercentComplete() {
        if (this.HasTimeExpired()) {
            return 0.0f;
        } else {
            return ((float)this.m_data.currentComboProgress) / this.m_comboAmounts[this.m_data.numComboCompletes];
        }
    }

    public void Configure(TagEnum type, double resetTime, List<int> comboAmounts) {
        this.m_data.type = type;
        this.m_resetTime = resetTime;
        this.m_comboAmounts = comboAmounts;
    }

    public double GetTimeLeftUntilExpire() {
        double elapsed = Main.getTime() - m_data.startTime;
        return m_resetTime - elapsed;
    }
    /// <summary>
    /// A new bar has startTime 0, so it reads as expired as soon as Main.getTime() exceeds the
    /// reset time.
    /// </summary>
    public bool HasTimeExpired() { return GetTimeLeftUntilExpire() <= 0; }

    public void Update(int amount) {
        // Check if we should start over
        if (this.HasTimeExpired()) {
            this.m_data.totalAmount = 0;
            this.m_data.currentComboProgress = 0;
            this.m_data.numComboCompletes = 0;
            this.m_data.startTime = Main.getTime();
        }

        this.m_data.totalAmount += amount;

        int numCompletedCombos = 0;
        int progressCounter = this.m_data.totalAmount;
        int prevCompletedCombos = this.m_data.numComboCompletes;

        // Expressed as a ratio of current combo completed.
        float prevFillPercent = this.GetPercentComplete();

        // Each threshold that fits in the remainder is consumed in order. With thresholds {2, 6,
        // 10} and a total of 9: 9-2=7, then 7-6=1, then 1<10, so two combos complete with 1 toward
        // the third. prevFillPercent was read before these fields change, so it still holds the
        // old fill.
        for (int i = 0; i < this.m_comboAmounts.Count; i++) {
            if (progressCounter >= this.m_comboAmounts[i]) {
                numCompletedCombos += 1;
                progressCounter -= this.m_comboAmounts[i];
            }
        }

        // Check for overflow amount
        if ((numCompletedCombos > this.m_comboAmounts.Count - 1)) { // Don't include first (default) combo
            this.m_data.numComboCompletes = this.m_comboAmounts.Count - 1;
            this.m_data.currentComboProgress = this.m_comboAmounts[this.m_data.numComboCompletes];
        } else {
            this.m_data.numComboCompletes = numCompletedCombos;
            this.m_data.currentComboProgress = progressCounter;
        }

        // Calculate callbacks
        int extraCombosOver = (this.m_data.numComboCompletes - prevCompletedCombos);
        float totalProgresss = 0.0f;
        // The callback reports progress in whole bars. Crossing one tier from a fill of 0.5 into a
        // new tier at 1/6 gives (1 - 0.5) + 0.167 = 0.667, and each further tier crossed adds 1.
        for (int j = 0; j < extraCombosOver; j++) {
            if (j == 0) {
                totalProgresss = 1 - prevFillPercent;
            } else {
                totalProgresss += 1;
            }
        }

        if (extraCombosOver > 0) {
            totalProgresss += this.GetPercentComplete();
        } else {
            totalProgresss = this.GetPercentComplete() - prevFillPercent;
        }

        this.OnComboProgress(totalProgresss);
    }

    public TagEnum GetTagType() {
        return this.m_data.type;
    }

    #region Profile serialization
    public object GetSaveData() {
        return this.m_data;
    }

    public void LoadData(object data) {
        this.m_data = JsonReader.CoerceType<BonusBarData>(data);
    }

    #endregion
}
