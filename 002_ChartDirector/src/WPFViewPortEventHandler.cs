namespace ChartDirector {
} // namespace ChartDirector
