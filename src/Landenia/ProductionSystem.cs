/*
 * Grows monsters in registered cradles and moves finished ones into storage. Each cradle is
 * registered together with a condition delegate. Tick walks every registered cradle whose
 * condition holds and spends the elapsed time in slices: it finishes the current growth, unloads
 * the ready monster, and continues with the leftover time while the cradle keeps growing.
 * Starting, stopping, unloading and removing each go through a matching check that first requires
 * registration. Starting also consults an optional unlock source and the cradle's catalog of
 * possible monsters. MonsterUnloaded fires after each monster that reaches storage.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

namespace Landenia
{
    public class ProductionSystem
    {
        private readonly Storage _storage;

        private readonly IMonsterUnlockSource _unlockSource;

        /// <summary>
        /// Keys are the registered cradles, and values are their run conditions, called on every
        /// Tick step and on every unload check. Tick enumerates this dictionary, so cradles must
        /// not be added or removed while it runs, including from MonsterUnloaded handlers.
        /// </summary>
        private readonly Dictionary<Cradle, Func<bool>> _workStateSources = new Dictionary<Cradle, Func<bool>>();

        /// <summary>
        /// A live view of the dictionary keys, so it reflects later registrations and removals.
        /// </summary>
        public IReadOnlyCollection<Cradle> Cradles => _workStateSources.Keys;

        /// <summary>
        /// Raised only after the harvested monster has been added to storage. It is not raised when
        /// the checks, the harvest or the storage add fail.
        /// </summary>
        public event Action MonsterUnloaded;

        /// <summary>
        /// When unlockSource is null, every monster passes the unlock check and the catalog alone
        /// limits growable monsters.
        /// </summary>
        public ProductionSystem(Storage storage, IMonsterUnlockSource unlockSource = null)
        {
            _storage = storage;
            _unlockSource = unlockSource;
        }

        /// <summary>
        /// Продвигает выращивание всех зарегистрированных люлек на <paramref name="dt"/> секунд и выгружает готовых монстров.
        /// </summary>
        public void Tick(double dt)
        {
            // Zero or negative elapsed time changes nothing.
            if (dt <= 0)
            {
                return;
            }

            foreach (KeyValuePair<Cradle, Func<bool>> kv in _workStateSources)
            {
                Cradle cradle = kv.Key;
                if (!kv.Value())
                {
                    continue;
                }

                double remaining = dt;
                // Caps the loop at 64 steps per cradle per call. If each cycle takes one growth
                // step and one unload step, then with GrowthDuration 0.1 and dt 10 only 32 cycles
                // run and the remaining time is not carried over.
                int safety = 0;
                while (remaining > 0 && safety++ < 64)
                {
                    // The condition is re-checked on every step, not only once before the loop.
                    if (!kv.Value())
                    {
                        break;
                    }

                    if (cradle.IsReady)
                    {
                        // After a successful unload, the loop repeats with the same remaining
                        // time. A failed unload, for example with full storage, ends this cradle's
                        // turn and leaves it ready.
                        if (TryUnloadCradle(cradle))
                        {
                            continue;
                        }

                        break;
                    }

                    // A cradle that is neither ready nor growing has nothing to spend time on.
                    if (!cradle.IsGrowing)
                    {
                        break;
                    }

                    double totalDuration = cradle.SelectedMonster.GrowthDuration;
                    // A non-positive duration would give a non-positive toFinish, so the loop
                    // would never use up remaining. This stops that.
                    if (totalDuration <= 0)
                    {
                        break;
                    }

                    // Progress is in the same units as GrowthDuration. Example: duration 10,
                    // progress 7, remaining 5 gives toFinish 3; the cradle ticks 3 and the
                    // leftover 2 goes to the next cycle.
                    double toFinish = totalDuration - cradle.Progress;
                    if (remaining >= toFinish)
                    {
                        cradle.Tick(toFinish);
                        remaining -= toFinish;
                    }
                    else
                    {
                        cradle.Tick(remaining);
                        remaining = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Регистрирует люльку в <c>Tick</c> (выращивание и выгрузка в <see cref="Storage"/>).
        /// </summary>
        /// <param name="cradle">Люлька; не должна быть <see langword="null"/>.</param>
        /// <param name="canRunProduction">Если возвращает <see langword="false"/>, люлька в <c>Tick</c> пропускается; при <see langword="null"/> люлька не добавляется.</param>
        public bool TryAddCradle(Cradle cradle, Func<bool> canRunProduction)
        {
            // Returns false for a null cradle, a null condition or a cradle already registered.
            // The first registration's condition is never replaced.
            if (cradle == null)
            {
                return false;
            }

            if (canRunProduction == null)
            {
                return false;
            }

            if (_workStateSources.ContainsKey(cradle))
            {
                return false;
            }

            _workStateSources.Add(cradle, canRunProduction);
            return true;
        }

        /// <summary>
        /// Запускает производство в люльке.
        /// </summary>
        /// <param name="cradle">Зарегистрированная люлька; не должна быть <see langword="null"/>.</param>
        /// <param name="monster">Монстр для выращивания; должен проходить проверку <see cref="CanStart(Cradle, MonsterData)"/>.</param>
        public bool TryStart(Cradle cradle, MonsterData monster)
        {
            if (!CanStart(cradle, monster))
            {
                return false;
            }

            // Passes the same catalog flag that CanStart used, so the choice is judged by the same
            // rule as the check.
            if (!cradle.TryChooseMonster(monster, HasCradleCatalog(cradle)))
            {
                return false;
            }

            if (!cradle.TryStart())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Пытается выполнить выгрузку монстра в <see cref="Storage"/>.
        /// </summary>
        /// <param name="cradle">Зарегистрированная люлька.</param>
        public bool TryUnloadCradle(Cradle cradle)
        {
            if (!CanUnloadCradle(cradle))
            {
                return false;
            }

            // Harvesting comes only after every check has passed, including free storage space,
            // because the monster leaves the cradle here before TryAdd.
            if (!cradle.TryHarvest(out MonsterData harvestedMonster))
            {
                return false;
            }

            if (!_storage.TryAdd(harvestedMonster))
            {
                return false;
            }

            MonsterUnloaded?.Invoke();
            return true;
        }

        /// <summary>
        /// Исключает люльку из запланированных тиков.
        /// </summary>
        /// <param name="cradle">Люлька, которая должна быть исключена из коллекции <see cref="Cradles"/>.</param>
        public bool TryRemoveCradle(Cradle cradle)
        {
            if (!CanRemoveCradle(cradle))
            {
                return false;
            }

            // The cradle is only dropped from the schedule; its growth state is not touched.
            _workStateSources.Remove(cradle);
            return true;
        }

        /// <summary>
        /// Проверяет, можно ли прямо сейчас исключить люльку из коллекции.
        /// </summary>
        public bool CanRemoveCradle(Cradle cradle)
        {
            if (cradle == null)
            {
                return false;
            }

            if (!_workStateSources.ContainsKey(cradle))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Проверяет, можно ли прямо сейчас запустить выбранного монстра: люлька должна быть зарегистрирована, монстр — разблокирован (при заданном <see cref="IMonsterUnlockSource"/>) и допустим для люльки.
        /// </summary>
        public bool CanStart(Cradle cradle, MonsterData monster)
        {
            if (cradle == null || monster == null)
            {
                return false;
            }

            if (!_workStateSources.ContainsKey(cradle))
            {
                return false;
            }

            // Without an unlock source, the unlock check is skipped.
            if (_unlockSource != null && !_unlockSource.IsUnlocked(monster))
            {
                return false;
            }

            if (!cradle.CanChooseMonster(monster, HasCradleCatalog(cradle)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Проверяет все те же условия, что <see cref="TryUnloadCradle(Cradle)"/>.
        /// </summary>
        public bool CanUnloadCradle(Cradle cradle)
        {
            if (cradle == null)
            {
                return false;
            }

            // Mirrors what Tick relies on: the cradle is registered, its condition holds, storage
            // has space, the cradle is ready, and production is enabled. The condition delegate
            // runs on every call.
            if (!_workStateSources.TryGetValue(cradle, out var canProduce))
            {
                return false;
            }

            if (!canProduce())
            {
                return false;
            }

            if (!_storage.HasSpace)
            {
                return false;
            }

            if (!cradle.IsReady)
            {
                return false;
            }

            if (!cradle.IsProductionEnabled)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Проверяет, можно ли остановить выращивание в зарегистрированной люльке.
        /// </summary>
        /// <param name="cradle">Люлька, зарегистрированная в коллекции <see cref="Cradles"/>.</param>
        public bool CanStop(Cradle cradle)
        {
            if (cradle == null)
            {
                return false;
            }

            if (!_workStateSources.ContainsKey(cradle))
            {
                return false;
            }

            // A cradle can be stopped only while its production is enabled.
            if (!cradle.IsProductionEnabled)
            {
                return false;
            }

            return true;
        }

        public bool TryStop(Cradle cradle)
        {
            if (!CanStop(cradle))
            {
                return false;
            }

            if (!cradle.TryStop())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Монстры, которых люлька может выращивать сейчас: при заданном источнике разблокировок — разблокированные (в пределах каталога, если он есть); иначе — весь каталог.
        /// </summary>
        public List<MonsterData> GetGrowableMonsters(Cradle cradle)
        {
            List<MonsterData> monsters = new List<MonsterData>();
            if (cradle?.Data == null)
            {
                return monsters;
            }

            IReadOnlyList<MonsterData> catalog = cradle.Data.PossibleMonsters;
            bool hasCatalog = HasCradleCatalog(cradle);
            // Example: catalog [A, null, B] and unlocked [B, C, B] give [B]. Nulls and repeats are
            // dropped, and order follows the unlock source.
            if (_unlockSource != null)
            {
                foreach (MonsterData monster in _unlockSource.GetUnlocked())
                {
                    if (monster == null || monsters.Contains(monster))
                    {
                        continue;
                    }

                    if (!hasCatalog || CatalogContains(catalog, monster))
                    {
                        monsters.Add(monster);
                    }
                }

                return monsters;
            }

            // With no unlock source and no usable catalog, the result is empty. Without an unlock
            // source, catalog [A, null, B] gives [A, B].
            if (!hasCatalog)
            {
                return monsters;
            }

            for (int i = 0; i < catalog.Count; i++)
            {
                MonsterData monster = catalog[i];
                if (monster == null || monsters.Contains(monster))
                {
                    continue;
                }

                monsters.Add(monster);
            }

            return monsters;
        }

        private static bool HasCradleCatalog(Cradle cradle)
        {
            // A catalog counts only if it has at least one non-null entry. A null list, or one
            // like [null, null], means there is no catalog.
            IReadOnlyList<MonsterData> catalog = cradle?.Data?.PossibleMonsters;
            if (catalog == null)
            {
                return false;
            }

            for (int i = 0; i < catalog.Count; i++)
            {
                if (catalog[i] != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares entries with == and stops at the first match.
        /// </summary>
        private static bool CatalogContains(IReadOnlyList<MonsterData> catalog, MonsterData monster)
        {
            if (catalog == null || monster == null)
            {
                return false;
            }

            for (int i = 0; i < catalog.Count; i++)
            {
                if (catalog[i] == monster)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
