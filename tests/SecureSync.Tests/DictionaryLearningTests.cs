using SecureSync.Core;
using Xunit;

namespace SecureSync.Tests;

public class DictionaryLearningTests
{
    [Fact]
    public void CorrectionWidensTheEditToTheWholeWord()
    {
        Assert.Equal(new ReplacementRule("Datastore", "Data Store"), DictionaryLearning.Correction("Datastoreの設定", "Data Storeの設定"));
        // The stored clip keeps its line break; the editor's text has it trimmed.
        Assert.Equal(new ReplacementRule("Github", "GitHub"), DictionaryLearning.Correction("Githubで共有\r\n", "GitHubで共有"));
    }

    [Fact]
    public void CorrectionRefusesEditsThatAreNotOneWord()
    {
        Assert.Null(DictionaryLearning.Correction("同じ本文", "同じ本文"));
        // Words that only lose or gain text outside any word leave one side empty.
        Assert.Null(DictionaryLearning.Correction("設定を変更", "設定を必ず変更"));
        Assert.Null(DictionaryLearning.Correction("設定を必ず変更", "設定を変更"));
        Assert.Null(DictionaryLearning.Correction("Alpha Beta", "Alpha\nBeta"));
        Assert.Null(DictionaryLearning.Correction("値は" + new string('a', 101) + "です", "値は" + new string('b', 101) + "です"));
    }

    [Fact]
    public void AllowJevNeedsObservationsProbabilityAndMargin()
    {
        Assert.True(DictionaryLearning.AllowJev(0.95, 0.05, 3));
        Assert.False(DictionaryLearning.AllowJev(0.95, 0.05, 2));
        Assert.False(DictionaryLearning.AllowJev(0.85, 0.0, 3));
        Assert.False(DictionaryLearning.AllowJev(double.NaN, 0.0, 3));
        Assert.False(DictionaryLearning.AllowJev(0.9, 0.45, 3));
        // A lone answer is given a runner-up of 1.
        Assert.False(DictionaryLearning.AllowJev(1.0, 1.0, 3));
    }
}
